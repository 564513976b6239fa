# Writes two tiny ONNX matting models into the folder given: rvm_test.onnx, recurrent like RVM
# (src, r1i, downsample_ratio -> fgr, pha, r1o; alpha is the brightest channel mean seen so far),
# and birefnet_test.onnx, a still-image model with a static 8x8 input and one logit output.
import os, sys
from onnx import TensorProto, helper, save

out = sys.argv[1]
f = TensorProto.FLOAT
mean = helper.make_node("ReduceMean", ["src"], ["m"], axes=[1], keepdims=1)
rvm = helper.make_graph(
    [mean, helper.make_node("Max", ["m", "r1i"], ["pha"]), helper.make_node("Identity", ["pha"], ["r1o"]),
     helper.make_node("Identity", ["src"], ["fgr"])],
    "rvm",
    [helper.make_tensor_value_info("src", f, [1, 3, "h", "w"]),
     helper.make_tensor_value_info("r1i", f, [1, "c", "rh", "rw"]),
     helper.make_tensor_value_info("downsample_ratio", f, [1])],
    [helper.make_tensor_value_info("fgr", f, [1, 3, "h", "w"]),
     helper.make_tensor_value_info("pha", f, [1, 1, "h", "w"]),
     helper.make_tensor_value_info("r1o", f, [1, "c", "h", "w"])])
image = helper.make_graph(
    [helper.make_node("ReduceMean", ["input_image"], ["m"], axes=[1], keepdims=1),
     helper.make_node("Mul", ["m", "k"], ["logits"])],
    "birefnet",
    [helper.make_tensor_value_info("input_image", f, [1, 3, 8, 8])],
    [helper.make_tensor_value_info("logits", f, [1, 1, 8, 8])],
    [helper.make_tensor("k", f, [], [10.0])])
for name, graph in (("rvm_test.onnx", rvm), ("birefnet_test.onnx", image)):
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
    model.ir_version = 8
    save(model, os.path.join(out, name))
