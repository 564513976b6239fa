/* NativeCore: media probe (nc_media_probe), filling NC_MediaInfo as NativeMediaInfo declares it. */
#include <math.h>
#include <string.h>
#include <libavformat/avformat.h>
#include <libavutil/display.h>
#include <libavutil/pixdesc.h>
#include "nc_common.h"

typedef struct NC_MediaInfo {
    double DurationSeconds;
    int Width, Height;
    double Fps;
    int HasVideo, HasAudio, Orientation;
    char VideoCodec[24];
    char AudioCodec[24];
    char ContainerName[40];
    int BitsPerRawSample;
    char PixelFormat[16];
} NC_MediaInfo;

static void copy_str(char* dst, size_t size, const char* src)
{
    if (src) { strncpy(dst, src, size - 1); dst[size - 1] = 0; }
}

/* Rotation in degrees 0..359 from the stream's display matrix, 0 when it has none. */
static int stream_rotation(AVStream* st)
{
    const int32_t* m;
#if LIBAVFORMAT_VERSION_MAJOR >= 61
    const AVPacketSideData* sd = av_packet_side_data_get(st->codecpar->coded_side_data,
        st->codecpar->nb_coded_side_data, AV_PKT_DATA_DISPLAYMATRIX);
    m = sd ? (const int32_t*)sd->data : NULL;
#else
    m = (const int32_t*)av_stream_get_side_data(st, AV_PKT_DATA_DISPLAYMATRIX, NULL);
#endif
    if (!m) return 0;
    int deg = (int)lround(-av_display_rotation_get(m)) % 360;
    return deg < 0 ? deg + 360 : deg;
}

NC_API int nc_media_probe(const char* path, NC_MediaInfo* out)
{
    if (!path || !out) return NC_ERR_INVALID_ARG;
    memset(out, 0, sizeof(*out));
    AVFormatContext* fmt = NULL;
    if (avformat_open_input(&fmt, path, NULL, NULL) < 0) return NC_ERR_NOT_FOUND;
    if (avformat_find_stream_info(fmt, NULL) < 0) { avformat_close_input(&fmt); return NC_ERR_FAILED; }

    if (fmt->duration != AV_NOPTS_VALUE) out->DurationSeconds = fmt->duration / (double)AV_TIME_BASE;
    copy_str(out->ContainerName, sizeof(out->ContainerName), fmt->iformat->name);

    int v = av_find_best_stream(fmt, AVMEDIA_TYPE_VIDEO, -1, -1, NULL, 0);
    if (v >= 0) {
        AVStream* st = fmt->streams[v];
        AVCodecParameters* par = st->codecpar;
        out->HasVideo = 1;
        out->Width = par->width;
        out->Height = par->height;
        AVRational r = st->avg_frame_rate.num ? st->avg_frame_rate : st->r_frame_rate;
        if (r.num && r.den) out->Fps = av_q2d(r);
        out->Orientation = stream_rotation(st);
        copy_str(out->VideoCodec, sizeof(out->VideoCodec), avcodec_get_name(par->codec_id));
        const AVPixFmtDescriptor* desc = av_pix_fmt_desc_get((enum AVPixelFormat)par->format);
        if (desc) copy_str(out->PixelFormat, sizeof(out->PixelFormat), desc->name);
        out->BitsPerRawSample = par->bits_per_raw_sample > 0 ? par->bits_per_raw_sample
                              : desc ? desc->comp[0].depth : 0;
    }
    int a = av_find_best_stream(fmt, AVMEDIA_TYPE_AUDIO, -1, -1, NULL, 0);
    if (a >= 0) {
        out->HasAudio = 1;
        copy_str(out->AudioCodec, sizeof(out->AudioCodec), avcodec_get_name(fmt->streams[a]->codecpar->codec_id));
    }
    avformat_close_input(&fmt);
    return NC_OK;
}
