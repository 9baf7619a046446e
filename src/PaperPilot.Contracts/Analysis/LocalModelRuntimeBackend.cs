/*
 * Lists the runtime backends a local model may use, plus Auto.
 */
namespace PaperPilot.Contracts.Analysis;

public enum LocalModelRuntimeBackend
{
    Cpu,
    Cuda,
    Vulkan,
    Sycl,
    Hip,
    OpenVino,
    Metal,
    Auto
}
