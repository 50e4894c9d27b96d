using System;

namespace GUI.Windows.Wizard
{
    /// <summary>Processing pane phase (label changes with the run).</summary>
    internal enum ProcessingPhase
    {
        Initialising,
        Processing,
        Finalising,
    }

    /// <summary>
    /// Calibration target type.
    /// </summary>
    internal enum CalibrationType
    {
        Fisheye,
        Pinhole,
        /// <summary>
        /// Used when the target type cannot be determined.
        /// </summary>
        Unknown,
    }
}

namespace GUI.Windows.Wizard.Steps
{
    /// <summary>Which side a camera belongs to.</summary>
    internal enum CameraSide
    {
        Left,
        Right,
    }

    /// <summary>
    /// Values are bit flags, so Left | Right (3) flashes both sides and None clears them.
    /// </summary>
    [Flags]
    public enum FlashSide
    {
        None  = 0,
        Left  = 1,
        Right = 2,
    }
}
