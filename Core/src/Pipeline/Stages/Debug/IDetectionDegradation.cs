/*
 * Maps one detection observation to another through a single Apply method.
 */
using Core.Pipeline.Stages.Detect;

namespace Core.Pipeline.Stages.Debug;

public interface IDetectionDegradation
{
    DetectionObservation Apply(DetectionObservation observation);
}
