namespace FireRender.Types
{
    /// <summary>
    /// Device choice for rendering, stored by name in the user settings. GPU0 to GPU7 pick one
    /// device; SingleGPU, also named GPU, uses all GPUs and HybridGPU all GPUs plus the CPU.
    /// </summary>
    public enum RenderType
    {
        CPU,
        CpuSinglePrecision,
        CpuDoublePrecision,
        SingleGPU,
        GPU = SingleGPU,
        HybridGPU,
        GPU0,
        GPU1,
        GPU2,
        GPU3,
        GPU4,
        GPU5,
        GPU6,
        GPU7
    }
}
