// Stand-in for the ball and keypoint detector weights, which cannot be had. Writes two tiny
// ONNX models with the signatures Core's ML code expects:
//  - ball_detector.onnx: YOLOv6 signature, images float [B,3,H,W] -> outputs float [B,1,6] rows
//    [cx, cy, w, h, class, score]; it finds the brightest pixel (score = its mean RGB).
//  - keypoint_detector.onnx: keypoint signature, input float16 [1,3,384,768] -> keypoints float
//    [1,10,2] in model-input pixels (a field outline in the order of PlayingField.PolygonPoints)
//    and scores float [1,10] (sigmoid of the input mean).
// Usage: dotnet run --project stubs/models [output folder, default <git root>/assets/models]
using Google.Protobuf;
using Onnx;
using DT = Onnx.TensorProto.Types.DataType;

var dir = args.Length > 0 ? args[0] : Path.Combine(FindGitRoot(), "assets", "models");
Directory.CreateDirectory(dir);

// Brightest spot: sum the channels, take the arg max over the flattened image, split it into
// row and column with the image width.
var ball = Graph("ball",
    [Input("images", DT.Float, "batch", 3, "height", "width")],
    [Input("outputs", DT.Float, "batch", 1, 6)],
    [Ints("axes1", [1], 1), Ints("flatShape", [0, -1], 2), Ints("widthIndex", [3]), Floats("half", [0.5f]), Floats("three", [3f]), Floats("eight", [8f]), Floats("zero", [0f])],
    Node("ReduceSum", ["images", "axes1"], ["gray"], Attr("keepdims", 0)),
    Node("Reshape", ["gray", "flatShape"], ["flat"]),
    Node("ArgMax", ["flat"], ["index"], Attr("axis", 1), Attr("keepdims", 1)),
    Node("ReduceMax", ["flat"], ["peak"], Attr("axes", 1), Attr("keepdims", 1)),
    Node("Shape", ["images"], ["shape"]),
    Node("Gather", ["shape", "widthIndex"], ["width"]),
    Node("Div", ["index", "width"], ["row"]),
    Node("Mod", ["index", "width"], ["column"]),
    Node("Cast", ["column"], ["columnF"], Attr("to", (int)DT.Float)),
    Node("Cast", ["row"], ["rowF"], Attr("to", (int)DT.Float)),
    Node("Add", ["columnF", "half"], ["cx"]),
    Node("Add", ["rowF", "half"], ["cy"]),
    Node("Mul", ["peak", "zero"], ["classId"]),
    Node("Add", ["classId", "eight"], ["size"]),
    Node("Div", ["peak", "three"], ["score"]),
    Node("Concat", ["cx", "cy", "size", "size", "classId", "score"], ["box"], Attr("axis", 1)),
    Node("Unsqueeze", ["box", "axes1"], ["outputs"]));

// Field outline in model-input fractions: near touchline left to right, far touchline right to left.
float[] outline = [0.15f, 0.8f, 0.325f, 0.8f, 0.5f, 0.8f, 0.675f, 0.8f, 0.85f, 0.8f, 0.75f, 0.35f, 0.625f, 0.35f, 0.5f, 0.35f, 0.375f, 0.35f, 0.25f, 0.35f];
var keypoint = Graph("keypoint",
    [Input("input", DT.Float16, 1, 3, 384, 768)],
    [Input("keypoints", DT.Float, 1, 10, 2), Input("scores", DT.Float, 1, 10)],
    [Floats("outline", outline, 1, 10, 2), Ints("whIndex", [3, 2], 2), Floats("ones", Enumerable.Repeat(1f, 10).ToArray(), 1, 10)],
    Node("Shape", ["input"], ["shape"]),
    Node("Gather", ["shape", "whIndex"], ["wh"]),
    Node("Cast", ["wh"], ["whF"], Attr("to", (int)DT.Float)),
    Node("Mul", ["outline", "whF"], ["keypoints"]),
    Node("Cast", ["input"], ["inputF"], Attr("to", (int)DT.Float)),
    Node("ReduceMean", ["inputF"], ["mean"], Attr("keepdims", 0)),
    Node("Sigmoid", ["mean"], ["meanScore"]),
    Node("Mul", ["ones", "meanScore"], ["scores"]));

Save(ball, Path.Combine(dir, "ball_detector.onnx"));
Save(keypoint, Path.Combine(dir, "keypoint_detector.onnx"));

static void Save(GraphProto graph, string path)
{
    var model = new ModelProto { IrVersion = 8, ProducerName = "stubs/models", Graph = graph };
    model.OpsetImport.Add(new OperatorSetIdProto { Domain = "", Version = 13 });
    File.WriteAllBytes(path, model.ToByteArray());
    Console.WriteLine($"{path}: {new FileInfo(path).Length} bytes");
}

static GraphProto Graph(string name, ValueInfoProto[] inputs, ValueInfoProto[] outputs, TensorProto[] constants, params NodeProto[] nodes)
{
    var graph = new GraphProto { Name = name };
    graph.Input.AddRange(inputs);
    graph.Output.AddRange(outputs);
    graph.Initializer.AddRange(constants);
    graph.Node.AddRange(nodes);
    return graph;
}

static ValueInfoProto Input(string name, DT type, params object[] dims)
{
    var shape = new TensorShapeProto();
    foreach (var d in dims)
        shape.Dim.Add(d is string s ? new TensorShapeProto.Types.Dimension { DimParam = s } : new TensorShapeProto.Types.Dimension { DimValue = (int)d });
    return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)type, Shape = shape } } };
}

static NodeProto Node(string op, string[] inputs, string[] outputs, params AttributeProto[] attributes)
{
    var node = new NodeProto { OpType = op, Name = outputs[0] };
    node.Input.AddRange(inputs);
    node.Output.AddRange(outputs);
    node.Attribute.AddRange(attributes);
    return node;
}

static AttributeProto Attr(string name, int value) => name == "axes"
    ? new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Ints, Ints = { value } }
    : new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

// No dims gives a scalar.
static TensorProto Ints(string name, long[] values, params long[] dims)
{
    var t = new TensorProto { Name = name, DataType = (int)DT.Int64 };
    t.Dims.AddRange(dims);
    t.Int64Data.AddRange(values);
    return t;
}

static TensorProto Floats(string name, float[] values, params long[] dims)
{
    var t = new TensorProto { Name = name, DataType = (int)DT.Float };
    t.Dims.AddRange(dims);
    t.FloatData.AddRange(values);
    return t;
}

static string FindGitRoot()
{
    for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        if (Directory.Exists(Path.Combine(d.FullName, ".git"))) return d.FullName;
    for (var d = new DirectoryInfo(Directory.GetCurrentDirectory()); d != null; d = d.Parent)
        if (Directory.Exists(Path.Combine(d.FullName, ".git"))) return d.FullName;
    throw new DirectoryNotFoundException("No .git folder above the generator.");
}
