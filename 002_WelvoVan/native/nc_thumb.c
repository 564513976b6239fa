/* NativeCore: hover-scrub slices (nc_thumb_hover_slices). Writes sliceCount frames spread evenly
 * over the clip, scaled to width x height, as {dir}/{baseName}{01..N}.jpg, or .png (RGBA) when the
 * source pixel format has alpha, the names HoverScrubService reads back. quality is the JPEG
 * qscale (2..31, lower is better), as in the ffmpeg CLI fallback's -q:v. */
#include <stdio.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libavutil/imgutils.h>
#include <libavutil/pixdesc.h>
#include <libswscale/swscale.h>
#include "nc_common.h"

/* Decodes the first frame at or after t seconds into frm; 0 on success. */
static int decode_at(AVFormatContext* fmt, AVCodecContext* dec, int si, double t, AVPacket* pkt, AVFrame* frm)
{
    AVStream* st = fmt->streams[si];
    int64_t ts = (int64_t)(t / av_q2d(st->time_base));
    if (st->start_time != AV_NOPTS_VALUE) ts += st->start_time;
    av_seek_frame(fmt, si, ts, AVSEEK_FLAG_BACKWARD);
    avcodec_flush_buffers(dec);
    int have = 0, flushing = 0;
    for (;;) {
        int r = avcodec_receive_frame(dec, frm);
        if (r == 0) {
            have = 1;
            if (frm->best_effort_timestamp == AV_NOPTS_VALUE || frm->best_effort_timestamp >= ts) return 0;
            continue; /* keep the latest frame before the target in case the stream ends */
        }
        if (r == AVERROR_EOF) return have ? 0 : -1;
        if (r != AVERROR(EAGAIN)) return -1;
        if (flushing) return have ? 0 : -1;
        if (av_read_frame(fmt, pkt) < 0) { avcodec_send_packet(dec, NULL); flushing = 1; continue; }
        if (pkt->stream_index == si) avcodec_send_packet(dec, pkt);
        av_packet_unref(pkt);
    }
}

NC_API int nc_thumb_hover_slices(const char* path, int sliceCount, int width, int height,
                                 int quality, const char* dirPath, const char* baseName)
{
    if (!path || !dirPath || !baseName || sliceCount <= 0 || width <= 0 || height <= 0) return NC_ERR_INVALID_ARG;
    AVFormatContext* fmt = NULL;
    if (avformat_open_input(&fmt, path, NULL, NULL) < 0) return NC_ERR_NOT_FOUND;
    int rc = NC_ERR_FAILED, written = 0;
    AVCodecContext *dec = NULL, *enc = NULL;
    struct SwsContext* sws = NULL;
    AVPacket* pkt = av_packet_alloc();
    AVFrame *frm = av_frame_alloc(), *out = av_frame_alloc();
    const AVCodec* codec = NULL;
    int si;
    if (avformat_find_stream_info(fmt, NULL) < 0 ||
        (si = av_find_best_stream(fmt, AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0)) < 0) goto done;
    dec = avcodec_alloc_context3(codec);
    avcodec_parameters_to_context(dec, fmt->streams[si]->codecpar);
    if (avcodec_open2(dec, codec, NULL) < 0) goto done;

    const AVPixFmtDescriptor* desc = av_pix_fmt_desc_get(dec->pix_fmt);
    int png = desc && (desc->flags & AV_PIX_FMT_FLAG_ALPHA);
    const AVCodec* ec = avcodec_find_encoder(png ? AV_CODEC_ID_PNG : AV_CODEC_ID_MJPEG);
    if (!ec || !(enc = avcodec_alloc_context3(ec))) goto done;
    enc->width = width;
    enc->height = height;
    enc->pix_fmt = png ? AV_PIX_FMT_RGBA : AV_PIX_FMT_YUVJ420P;
    enc->time_base = (AVRational){1, 25};
    if (!png) {
        int q = quality < 2 ? 2 : quality > 31 ? 31 : quality;
        enc->flags |= AV_CODEC_FLAG_QSCALE;
        enc->global_quality = FF_QP2LAMBDA * q;
    }
    if (avcodec_open2(enc, ec, NULL) < 0) goto done;
    out->format = enc->pix_fmt; out->width = width; out->height = height;
    if (av_frame_get_buffer(out, 0) < 0) goto done;

    double dur = fmt->duration != AV_NOPTS_VALUE ? fmt->duration / (double)AV_TIME_BASE : 0;
    for (int i = 0; i < sliceCount; i++) {
        if (decode_at(fmt, dec, si, dur * (i + 0.5) / sliceCount, pkt, frm) < 0) continue;
        sws = sws_getCachedContext(sws, frm->width, frm->height, (enum AVPixelFormat)frm->format,
                                   width, height, enc->pix_fmt, SWS_BILINEAR, NULL, NULL, NULL);
        if (!sws || av_frame_make_writable(out) < 0) break;
        sws_scale(sws, (const uint8_t* const*)frm->data, frm->linesize, 0, frm->height, out->data, out->linesize);
        out->quality = enc->global_quality;
        out->pts = i;
        av_frame_unref(frm);
        if (avcodec_send_frame(enc, out) < 0 || avcodec_receive_packet(enc, pkt) < 0) continue;
        char name[4096];
        snprintf(name, sizeof(name), "%s/%s%02d.%s", dirPath, baseName, i + 1, png ? "png" : "jpg");
        AVIOContext* io = NULL; /* avio takes UTF-8 paths on every platform */
        if (avio_open(&io, name, AVIO_FLAG_WRITE) >= 0) {
            avio_write(io, pkt->data, pkt->size);
            if (avio_closep(&io) >= 0) written++;
        }
        av_packet_unref(pkt);
    }
    rc = written > 0 ? NC_OK : NC_ERR_IO;
done:
    sws_freeContext(sws);
    av_frame_free(&frm);
    av_frame_free(&out);
    av_packet_free(&pkt);
    avcodec_free_context(&enc);
    avcodec_free_context(&dec);
    avformat_close_input(&fmt);
    return rc;
}
