// STAND-IN for the booth's two person-segmentation models, Assets/Models/selfie_segmentation.onnx
// and modnet_photographic.onnx (the product's own files, not in this repository). This writes both
// as one-node ONNX graphs with no learned weights: the mask is the mean of the R, G and B planes
// (ReduceMean over axis 1), so brighter pixels count as the person. Run from the repository root:
//   dotnet run --project stubs/SegmentationModels -- [folder]   (default src/Assets/Models)
using Onnx;

var folder = args.Length > 0 ? args[0] : Path.Combine("src", "Assets", "Models");
Directory.CreateDirectory(folder);
// Names and sizes as VirtualBackgroundService reads them: planar RGB in 0..1 at 256 for the
// selfie model, in -1..1 at 512 for MODNet; the booth clamps the mask to 0..1.
Write(Path.Combine(folder, "selfie_segmentation.onnx"), "pixel_values", "alphas", 256);
Write(Path.Combine(folder, "modnet_photographic.onnx"), "input", "output", 512);

static void Write(string path, string input, string output, int size)
{
    var node = new NodeProto { OpType = "ReduceMean", Input = { input }, Output = { output } };
    node.Attribute.Add(new AttributeProto { Name = "axes", Type = AttributeProto.Types.AttributeType.Ints, Ints = { 1 } });
    node.Attribute.Add(new AttributeProto { Name = "keepdims", Type = AttributeProto.Types.AttributeType.Int, I = 1 });
    var graph = new GraphProto { Name = "mean_of_channels", Node = { node } };
    graph.Input.Add(Value(input, 3, size));
    graph.Output.Add(Value(output, 1, size));
    var model = new ModelProto { IrVersion = 7, ProducerName = "SegmentationModels stand-in", Graph = graph };
    model.OpsetImport.Add(new OperatorSetIdProto { Domain = "", Version = 13 });
    model.WriteToFile(path);
}

static ValueInfoProto Value(string name, int channels, int size)
{
    var shape = new TensorShapeProto();
    foreach (var d in new long[] { 1, channels, size, size })
        shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = d });
    var tensor = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape };
    return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensor } };
}
