/* NativeCore: thumbnails. quality is the JPEG qscale (2..31, lower is better), as in the ffmpeg CLI
 * fallback's -q:v. Paths are UTF-8.
 * - nc_thumb_hover_slices writes sliceCount frames spread evenly over the clip, scaled to
 *   width x height, as {dir}/{baseName}{01..N}.jpg, or .png (RGBA) when the source pixel format has
 *   alpha, the names HoverScrubService reads back.
 * - nc_thumb_extract and nc_thumb_extract_first_non_black write one frame, at most maxWidth wide in
 *   the frame's shape, as a JPEG to outPath.
 * - nc_thumb_filmstrip writes columnCount frames of frameWidth x frameHeight, side by side, spread
 *   over [startSeconds, startSeconds + durationSeconds], as one JPEG.
 * - nc_thumb_audio_waveform draws the file's peaks in rgbColor (0xRRGGBB) on black, as a JPEG. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libavutil/imgutils.h>
#include <libavutil/pixdesc.h>
#include <libswscale/swscale.h>
#include "nc_common.h"

#define BLACK_LUMA 32              /* as ffmpeg's blackframe filter: a pixel at or below is black, */
#define BLACK_SHARE 50             /* and a frame with no more than 1/50 of its pixels above is */
#define FIRST_NON_BLACK_SECONDS 30 /* how far nc_thumb_extract_first_non_black looks */
#define WAVEFORM_QUALITY 3

typedef struct Thumb {
    AVFormatContext* fmt;  /* the source video */
    AVCodecContext* dec;
    int si;
    AVPacket* pkt;
    AVFrame *frm, *tmp;    /* frm: the latest frame decoded */
    AVCodecContext* enc;   /* the picture being made */
    AVFrame* out;
    struct SwsContext* sws;
} Thumb;

/* Opens path's best video stream for decoding. */
static int video_open(Thumb* t, const char* path)
{
    const AVCodec* codec = NULL;
    memset(t, 0, sizeof(*t));
    if (avformat_open_input(&t->fmt, path, NULL, NULL) < 0) return NC_ERR_NOT_FOUND;
    t->pkt = av_packet_alloc();
    t->frm = av_frame_alloc();
    t->tmp = av_frame_alloc();
    if (!t->pkt || !t->frm || !t->tmp) return NC_ERR_OUT_OF_MEMORY;
    if (avformat_find_stream_info(t->fmt, NULL) < 0 ||
        (t->si = av_find_best_stream(t->fmt, AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0)) < 0) return NC_ERR_FAILED;
    if (!(t->dec = avcodec_alloc_context3(codec))) return NC_ERR_OUT_OF_MEMORY;
    avcodec_parameters_to_context(t->dec, t->fmt->streams[t->si]->codecpar);
    return avcodec_open2(t->dec, codec, NULL) < 0 ? NC_ERR_FAILED : NC_OK;
}

static void thumb_close(Thumb* t)
{
    sws_freeContext(t->sws);
    av_frame_free(&t->out);
    avcodec_free_context(&t->enc);
    av_frame_free(&t->frm);
    av_frame_free(&t->tmp);
    av_packet_free(&t->pkt);
    avcodec_free_context(&t->dec);
    avformat_close_input(&t->fmt);
}

/* Decodes the next frame into frm; 0, or -1 at the end (frm then keeps the last one). */
static int decode_next(Thumb* t)
{
    for (;;) {
        int r = avcodec_receive_frame(t->dec, t->tmp);
        if (r == 0) {
            av_frame_unref(t->frm);
            av_frame_move_ref(t->frm, t->tmp);
            return 0;
        }
        if (r != AVERROR(EAGAIN)) return -1;
        if (av_read_frame(t->fmt, t->pkt) < 0) { avcodec_send_packet(t->dec, NULL); continue; }
        if (t->pkt->stream_index == t->si) avcodec_send_packet(t->dec, t->pkt);
        av_packet_unref(t->pkt);
    }
}

/* Decodes the first frame at or after sec seconds into frm, or the last one when the stream ends
 * first; 0 on success. */
static int decode_at(Thumb* t, double sec)
{
    AVStream* st = t->fmt->streams[t->si];
    int64_t ts = (int64_t)(sec / av_q2d(st->time_base));
    if (st->start_time != AV_NOPTS_VALUE) ts += st->start_time;
    av_seek_frame(t->fmt, t->si, ts, AVSEEK_FLAG_BACKWARD);
    avcodec_flush_buffers(t->dec);
    av_frame_unref(t->frm);
    while (decode_next(t) == 0)
        if (t->frm->best_effort_timestamp == AV_NOPTS_VALUE || t->frm->best_effort_timestamp >= ts) return 0;
    return t->frm->data[0] ? 0 : -1;
}

/* Opens a JPEG encoder (or, with png, an RGBA PNG encoder) and the picture to fill for it. */
static int encoder_open(Thumb* t, int png, int width, int height, int quality)
{
    const AVCodec* ec = avcodec_find_encoder(png ? AV_CODEC_ID_PNG : AV_CODEC_ID_MJPEG);
    if (!ec || !(t->enc = avcodec_alloc_context3(ec)) || !(t->out = av_frame_alloc())) return NC_ERR_FAILED;
    t->enc->width = width;
    t->enc->height = height;
    t->enc->pix_fmt = png ? AV_PIX_FMT_RGBA : AV_PIX_FMT_YUVJ420P;
    t->enc->time_base = (AVRational){1, 25};
    if (!png) {
        int q = quality < 2 ? 2 : quality > 31 ? 31 : quality;
        t->enc->flags |= AV_CODEC_FLAG_QSCALE;
        t->enc->global_quality = FF_QP2LAMBDA * q;
    }
    if (avcodec_open2(t->enc, ec, NULL) < 0) return NC_ERR_FAILED;
    t->out->format = t->enc->pix_fmt; t->out->width = width; t->out->height = height;
    return av_frame_get_buffer(t->out, 0) < 0 ? NC_ERR_OUT_OF_MEMORY : NC_OK;
}

/* Opens a JPEG encoder for the video's frames at most maxWidth wide, in their shape. */
static int thumb_encoder(Thumb* t, int maxWidth, int quality)
{
    int w = t->dec->width < maxWidth ? t->dec->width : maxWidth;
    int h = w > 0 ? (int)((int64_t)t->dec->height * w / t->dec->width) : 0;
    if (w <= 0 || h <= 0) return NC_ERR_FAILED;
    return encoder_open(t, 0, w, h, quality);
}

/* Scales frm to w x h into the picture with its left edge at column x, and lets frm go; 0 on success. */
static int scale_into(Thumb* t, AVFrame* frm, int x, int w, int h)
{
    AVFrame* out = t->out;
    t->sws = sws_getCachedContext(t->sws, frm->width, frm->height, (enum AVPixelFormat)frm->format,
                                  w, h, (enum AVPixelFormat)out->format, SWS_BILINEAR, NULL, NULL, NULL);
    if (!t->sws || av_frame_make_writable(out) < 0) return -1;
    const AVPixFmtDescriptor* d = av_pix_fmt_desc_get((enum AVPixelFormat)out->format);
    int steps[4];
    uint8_t* dst[4] = {0};
    av_image_fill_max_pixsteps(steps, NULL, d);
    for (int p = 0; p < 4 && out->data[p]; p++)
        dst[p] = out->data[p] + (p == 1 || p == 2 ? x >> d->log2_chroma_w : x) * steps[p];
    sws_scale(t->sws, (const uint8_t* const*)frm->data, frm->linesize, 0, frm->height, dst, out->linesize);
    av_frame_unref(frm);
    return 0;
}

/* Encodes the picture and writes it to name; NC_OK or NC_ERR_IO. */
static int write_image(Thumb* t, const char* name)
{
    int rc = NC_ERR_IO;
    t->out->quality = t->enc->global_quality;
    if (avcodec_send_frame(t->enc, t->out) < 0 || avcodec_receive_packet(t->enc, t->pkt) < 0) return rc;
    AVIOContext* io = NULL; /* avio takes UTF-8 paths on every platform */
    if (avio_open(&io, name, AVIO_FLAG_WRITE) >= 0) {
        avio_write(io, t->pkt->data, t->pkt->size);
        if (avio_closep(&io) >= 0) rc = NC_OK;
    }
    av_packet_unref(t->pkt);
    return rc;
}

/* A YUVJ picture is black when no more than 1/BLACK_SHARE of its pixels are above BLACK_LUMA. */
static int is_black(const AVFrame* out)
{
    int64_t bright = 0;
    for (int y = 0; y < out->height; y++)
        for (int x = 0; x < out->width; x++)
            bright += out->data[0][(int64_t)y * out->linesize[0] + x] > BLACK_LUMA;
    return bright * BLACK_SHARE <= (int64_t)out->width * out->height;
}

NC_API int nc_thumb_hover_slices(const char* path, int sliceCount, int width, int height,
                                 int quality, const char* dirPath, const char* baseName)
{
    if (!path || !dirPath || !baseName || sliceCount <= 0 || width <= 0 || height <= 0) return NC_ERR_INVALID_ARG;
    Thumb t;
    int written = 0, rc = video_open(&t, path);
    if (rc != NC_OK) goto done;
    const AVPixFmtDescriptor* desc = av_pix_fmt_desc_get(t.dec->pix_fmt);
    int png = desc && (desc->flags & AV_PIX_FMT_FLAG_ALPHA);
    if ((rc = encoder_open(&t, png, width, height, quality)) != NC_OK) goto done;

    double dur = t.fmt->duration != AV_NOPTS_VALUE ? t.fmt->duration / (double)AV_TIME_BASE : 0;
    for (int i = 0; i < sliceCount; i++) {
        if (decode_at(&t, dur * (i + 0.5) / sliceCount) < 0) continue;
        if (scale_into(&t, t.frm, 0, width, height) < 0) break;
        t.out->pts = i;
        char name[4096];
        snprintf(name, sizeof(name), "%s/%s%02d.%s", dirPath, baseName, i + 1, png ? "png" : "jpg");
        if (write_image(&t, name) == NC_OK) written++;
    }
    rc = written > 0 ? NC_OK : NC_ERR_IO;
done:
    thumb_close(&t);
    return rc;
}

NC_API int nc_thumb_extract(const char* path, double seconds, int maxWidth, int quality, const char* outPath)
{
    if (!path || !outPath || maxWidth <= 0) return NC_ERR_INVALID_ARG;
    Thumb t;
    int rc = video_open(&t, path);
    if (rc == NC_OK && (rc = thumb_encoder(&t, maxWidth, quality)) == NC_OK)
        rc = decode_at(&t, seconds) < 0 || scale_into(&t, t.frm, 0, t.out->width, t.out->height) < 0
           ? NC_ERR_FAILED : write_image(&t, outPath);
    thumb_close(&t);
    return rc;
}

/* The first frame that is not black, looking FIRST_NON_BLACK_SECONDS in; the last frame looked at
 * when all are. */
NC_API int nc_thumb_extract_first_non_black(const char* path, int maxWidth, int quality, const char* outPath)
{
    if (!path || !outPath || maxWidth <= 0) return NC_ERR_INVALID_ARG;
    Thumb t;
    int seen = 0, rc = video_open(&t, path);
    if (rc != NC_OK || (rc = thumb_encoder(&t, maxWidth, quality)) != NC_OK) goto done;
    AVStream* st = t.fmt->streams[t.si];
    int64_t start = st->start_time != AV_NOPTS_VALUE ? st->start_time : 0;
    while (decode_next(&t) == 0) {
        int64_t pts = t.frm->best_effort_timestamp;
        if (scale_into(&t, t.frm, 0, t.out->width, t.out->height) < 0) break;
        seen = 1;
        if (!is_black(t.out) || (pts != AV_NOPTS_VALUE && (pts - start) * av_q2d(st->time_base) >= FIRST_NON_BLACK_SECONDS)) break;
    }
    rc = seen ? write_image(&t, outPath) : NC_ERR_FAILED;
done:
    thumb_close(&t);
    return rc;
}

NC_API int nc_thumb_filmstrip(const char* path, double startSeconds, double durationSeconds, int columnCount,
                              int frameWidth, int frameHeight, int quality, const char* outPath)
{
    if (!path || !outPath || columnCount <= 0 || frameWidth <= 0 || frameHeight <= 0) return NC_ERR_INVALID_ARG;
    Thumb t;
    int tiles = 0, rc = video_open(&t, path);
    if (rc != NC_OK || (rc = encoder_open(&t, 0, columnCount * frameWidth, frameHeight, quality)) != NC_OK) goto done;
    ptrdiff_t lines[4] = { t.out->linesize[0], t.out->linesize[1], t.out->linesize[2], t.out->linesize[3] };
    av_image_fill_black(t.out->data, lines, (enum AVPixelFormat)t.out->format, AVCOL_RANGE_JPEG, t.out->width, t.out->height);
    for (int i = 0; i < columnCount; i++) {
        if (decode_at(&t, startSeconds + durationSeconds * (i + 0.5) / columnCount) < 0) continue;
        if (scale_into(&t, t.frm, i * frameWidth, frameWidth, frameHeight) < 0) break;
        tiles++;
    }
    rc = tiles > 0 ? write_image(&t, outPath) : NC_ERR_FAILED;
done:
    thumb_close(&t);
    return rc;
}

/* One column a stretch of the file: a bar as high as the stretch's peak (1.0 fills the height). */
NC_API int nc_thumb_audio_waveform(const char* path, int width, int height, int rgbColor, const char* outPath)
{
    if (!path || !outPath || width <= 0 || height <= 0) return NC_ERR_INVALID_ARG;
    int seconds, count = 0;
    int rc = nc_audio_peaks_query(path, 1, &seconds);
    if (rc != NC_OK) return rc;
    if (seconds <= 0) return NC_ERR_FAILED;
    int pps = seconds < width ? (width + seconds - 1) / seconds : 1;
    float maxPeak, *peaks = malloc((size_t)seconds * pps * sizeof(float));
    Thumb t = {0};
    AVFrame* rgb = av_frame_alloc();
    t.pkt = av_packet_alloc();
    rc = NC_ERR_OUT_OF_MEMORY;
    if (!peaks || !rgb || !t.pkt) goto done;
    if ((rc = nc_audio_peaks_compute(path, pps, seconds * pps, peaks, &count, &maxPeak)) != NC_OK) goto done;
    rc = NC_ERR_FAILED;
    rgb->format = AV_PIX_FMT_RGB24; rgb->width = width; rgb->height = height;
    if (count <= 0 || av_frame_get_buffer(rgb, 0) < 0) goto done;
    memset(rgb->data[0], 0, (size_t)rgb->linesize[0] * height);
    for (int x = 0; x < width; x++) {
        int from = (int)((int64_t)x * count / width), to = (int)((int64_t)(x + 1) * count / width);
        float p = peaks[from];
        for (int i = from + 1; i < to; i++) if (peaks[i] > p) p = peaks[i];
        int half = (int)((p < 1 ? p : 1) * (height / 2)), mid = height / 2;
        for (int y = mid - half; y <= mid + half && y < height; y++) {
            uint8_t* px = rgb->data[0] + (int64_t)y * rgb->linesize[0] + x * 3;
            px[0] = (uint8_t)(rgbColor >> 16); px[1] = (uint8_t)(rgbColor >> 8); px[2] = (uint8_t)rgbColor;
        }
    }
    if ((rc = encoder_open(&t, 0, width, height, WAVEFORM_QUALITY)) == NC_OK)
        rc = scale_into(&t, rgb, 0, width, height) < 0 ? NC_ERR_FAILED : write_image(&t, outPath);
done:
    thumb_close(&t);
    av_frame_free(&rgb);
    free(peaks);
    return rc;
}
