/* NativeCore: shared declarations. Return codes mirror NativeInterop.NativeMethods. */
#ifndef NC_COMMON_H
#define NC_COMMON_H

#ifdef _WIN32
#define NC_API __declspec(dllexport)
#else
#define NC_API __attribute__((visibility("default")))
#endif

#define NC_OK                0
#define NC_ERR_FAILED       -1
#define NC_ERR_INVALID_ARG  -2
#define NC_ERR_NOT_FOUND    -3
#define NC_ERR_OUT_OF_MEMORY -4
#define NC_ERR_NOT_OPEN     -5
#define NC_ERR_EOF          -6
#define NC_ERR_UNSUPPORTED  -7
#define NC_ERR_IO           -8
#define NC_ERR_INTERNAL     -9

/* nc_audio.c: the peaks, which nc_thumb.c draws for audio thumbnails. */
NC_API int nc_audio_peaks_query(const char* path, int peaksPerSecond, int* outCount);
NC_API int nc_audio_peaks_compute(const char* path, int peaksPerSecond, int capacity, float* outData,
                                  int* outCount, float* outMaxPeak);

#endif
