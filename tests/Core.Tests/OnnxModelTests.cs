/*
 * Builds a one-node Identity ONNX model whose input and output have symbolic batch and width
 * dimensions, and saves it. The model is then loaded through an OnnxModel subclass that passes
 * fixed dimensions for x to UpdateInputsOutputsDims before creating the session. The test checks
 * that the session reports the fixed shape and that a run returns its input unchanged. It also
 * checks that changing the fixed middle dimension throws.
 */
using Core.ML;
using Google.Protobuf;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Onnx;

public class OnnxModelTests
{
    sealed class FixedDimsModel : OnnxModel
    {
        /// <summary>
        /// The base constructor provides _modelBytes and _sessionOptions. The dictionary maps each
        /// input name to its new dimensions.
        /// </summary>
        public FixedDimsModel(string path, List<object> inputDims) : base(path) =>
            _session = new InferenceSession(UpdateInputsOutputsDims(_modelBytes, new() { ["x"] = inputDims }), _sessionOptions);
        public InferenceSession Session => _session;
    }

    static ValueInfoProto Tensor(string name, params object[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var dim in dims)
            shape.Dim.Add(dim is int value ? new TensorShapeProto.Types.Dimension { DimValue = value } : new TensorShapeProto.Types.Dimension { DimParam = (string)dim });
        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = 1, Shape = shape } } };
    }

    [Fact]
    public void FixesSymbolicDimensionsOfAModel()
    {
        var model = new ModelProto { IrVersion = 8, Graph = new GraphProto { Name = "identity" } };
        model.OpsetImport.Add(new OperatorSetIdProto { Version = 13 });
        model.Graph.Node.Add(new NodeProto { OpType = "Identity", Input = { "x" }, Output = { "y" } });
        // "batch" and "width" are symbolic, while 3 is fixed.
        model.Graph.Input.Add(Tensor("x", "batch", 3, "width"));
        model.Graph.Output.Add(Tensor("y", "batch", 3, "width"));
        var path = Path.Combine(Path.GetTempPath(), $"core-tests-{Guid.NewGuid():N}.onnx");
        File.WriteAllBytes(path, model.ToByteArray());

        using var fixedModel = new FixedDimsModel(path, [2, 3, 4]);
        Assert.Equal([2, 3, 4], fixedModel.Session.InputMetadata["x"].Dimensions);
        // The 24 values fill the 2x3x4 shape exactly, and Identity must return them in the same
        // order.
        var input = new DenseTensor<float>(Enumerable.Range(0, 24).Select(i => (float)i).ToArray(), [2, 3, 4]);
        using var results = fixedModel.Session.Run([NamedOnnxValue.CreateFromTensor("x", input)]);
        Assert.Equal(input.ToArray(), results[0].AsTensor<float>().ToArray());
        // A fixed dimension may be restated but not changed.
        Assert.Throws<InvalidOperationException>(() => new FixedDimsModel(path, [2, 5, 4]));
    }
}
