/*
 * Builds small ONNX graphs with the Onnx protobuf types and writes them to disk for the cutout and
 * table tests. Float describes a float tensor input or output by its shape, and Constant makes a
 * node that emits fixed float values. Write wraps these in a model at IR 7 and opset 13, can add a
 * "character" metadata entry, and returns the folder so it can be passed as a models directory.
 */
using Google.Protobuf;
using Onnx;

namespace QuickerOcrLite.Agent.Tests;

/// <summary>Tiny stand-in ONNX models the tests write: test data, since no registry here serves the real weights.</summary>
internal static class OnnxModels
{
    public static ValueInfoProto Float(string name, params long[] shape)
    {
        // ElemType 1 is the ONNX FLOAT type; each shape entry becomes a fixed dimension.
        var tensor = new TypeProto.Types.Tensor { ElemType = 1, Shape = new TensorShapeProto() };
        tensor.Shape.Dim.AddRange(shape.Select(d => new TensorShapeProto.Types.Dimension { DimValue = d }));
        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensor } };
    }

    public static NodeProto Constant(string output, float[] values, params long[] dims)
    {
        // The values are read in row-major order of dims, so their count should equal the product
        // of the dims.
        var tensor = new TensorProto { DataType = 1, Dims = { dims }, FloatData = { values } };
        return new NodeProto { OpType = "Constant", Output = { output }, Attribute = { new AttributeProto { Name = "value", Type = AttributeProto.Types.AttributeType.Tensor, T = tensor } } };
    }

    /// <summary>Writes <paramref name="path"/> and returns its folder.</summary>
    public static string Write(string path, ValueInfoProto input, ValueInfoProto[] outputs, NodeProto[] nodes, string? character = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An opset import with no domain means the default ai.onnx set; at version 13, ReduceMean
        // still takes axes as an attribute.
        var model = new ModelProto
        {
            IrVersion = 7,
            OpsetImport = { new OperatorSetIdProto { Version = 13 } },
            Graph = new GraphProto { Name = "stand-in", Input = { input }, Output = { outputs }, Node = { nodes } },
        };
        if (character is not null)
        {
            // The table tests use this entry as the token vocabulary and leave it out to trigger
            // the missing-metadata error.
            model.MetadataProps.Add(new StringStringEntryProto { Key = "character", Value = character });
        }

        File.WriteAllBytes(path, model.ToByteArray());
        // The folder is returned because the agent is given folders, not model files.
        return Path.GetDirectoryName(path)!;
    }
}
