using static Diktat.Setup.Unpack;

namespace Diktat.Setup;

/// <summary>
/// The parts of the speech backend: runtime, GPU libraries and model. Versions and hashes
/// are pinned here at the verified upstream release.
/// </summary>
internal static class SpeechParts
{
    private const string Transcribe = "https://github.com/handy-computer/transcribe.cpp/releases/download/v0.3.1/";

    public static IEnumerable<Component> For(Machine machine)
    {
        // The CUDA runtime only on Nvidia machines.
        if (machine.Nvidia)
            yield return new Component("speech-cuda", "Setup.PartGpu",
                "transcribe-native-0.3.1-windows-x86_64-cuda.tar.gz", Transcribe + "transcribe-native-0.3.1-windows-x86_64-cuda.tar.gz",
                "8212f8ee472cd87e027317b50c8705d947f7e8ef209061b5a6ccc2748556422a", 200_583_487, TarGz, "runtime")
            { StripTop = true };
        // The CPU+Vulkan runtime, on every machine.
        yield return new Component("speech-cpu", "Setup.PartSpeech",
            "transcribe-native-0.3.1-windows-x86_64-cpu-vulkan.tar.gz", Transcribe + "transcribe-native-0.3.1-windows-x86_64-cpu-vulkan.tar.gz",
            "d06229a1e854f0cbbf90cb547bb6c7dd14d9bab16ca53b808493ad8eaa55ffa6", 17_449_854, TarGz, "runtime")
            { StripTop = true, Remove = ["ggml-vulkan.dll"] };
        if (machine.Nvidia)
        {
            // The CUDA libraries the GPU runtime links against, taken from NVIDIA's wheels.
            yield return new Component("cudart", "Setup.PartGpu",
                "cudart.whl", "https://files.pythonhosted.org/packages/59/df/e7c3a360be4f7b93cee39271b792669baeb3846c58a4df6dfcf187a7ffab/nvidia_cuda_runtime_cu12-12.9.79-py3-none-win_amd64.whl",
                "8e018af8fa02363876860388bd10ccb89eb9ab8fb0aa749aaf58430a9f7c4891", 3_591_604, Zip, "runtime")
                { Keep = name => name == "cudart64_12.dll" };
            yield return new Component("cublas", "Setup.PartGpu",
                "cublas.whl", "https://files.pythonhosted.org/packages/20/e2/fc9a0e985249d873150276d5afb02e39a66817fedbf1a385724393e505ed/nvidia_cublas_cu12-12.9.2.10-py3-none-win_amd64.whl",
                "623f43027d40d44ceadf0043f002bd25cf353e8f13ce90b9a87057019f560661", 553_162_896, Zip, "runtime")
                { Keep = name => name is "cublas64_12.dll" or "cublasLt64_12.dll" };
        }
        yield return new Component("parakeet", "Setup.PartModel",
            "parakeet-ultra-Q8_0.gguf", "https://huggingface.co/handy-computer/parakeet-ultra-gguf/resolve/main/parakeet-ultra-Q8_0.gguf",
            "007a59761e9258779f189df396b50d12b83bb5b79e66df4b955c230d2f2a0a59", 740_363_168, None, "models");
    }
}
