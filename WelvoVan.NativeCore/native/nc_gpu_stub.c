/* STAND-IN: the GPU compositor (nc_gpu_*, NativeGpuCompositor.cs) is a renderer and is not
 * rebuilt. Every entry point answers NC_ERR_UNSUPPORTED (ErrorUnsupported), so GpuStackCompositor
 * fails to start and both callers (preview and export) take their CPU path through StackBlender. */
#include "nc_common.h"

NC_API int nc_gpu_create(int width, int height, void** gpu)
{
    (void)width; (void)height;
    if (gpu) *gpu = 0;
    return NC_ERR_UNSUPPORTED;
}
NC_API int nc_gpu_destroy(void* gpu) { (void)gpu; return NC_ERR_UNSUPPORTED; }
NC_API int nc_gpu_resize(void* gpu, int w, int h) { (void)gpu; (void)w; (void)h; return NC_ERR_UNSUPPORTED; }
NC_API int nc_gpu_begin_frame(void* gpu) { (void)gpu; return NC_ERR_UNSUPPORTED; }
NC_API int nc_gpu_draw_layer(void* gpu, const void* bgra, int w, int h, int stride, const void* params)
{
    (void)gpu; (void)bgra; (void)w; (void)h; (void)stride; (void)params;
    return NC_ERR_UNSUPPORTED;
}
NC_API int nc_gpu_end_frame_readback(void* gpu, void* outBgra, int outStride)
{
    (void)gpu; (void)outBgra; (void)outStride;
    return NC_ERR_UNSUPPORTED;
}
