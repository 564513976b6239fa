/* NativeCore: the audio mixer and its sources. Each source decodes its file to interleaved float
 * samples (the mixer's channel count, stereo in the editor) at the mixer's rate, from its offset,
 * forwards or, when reversed, backwards. Volume, pan and speed are kept with the source; the C#
 * callers apply gain, pan, fades and speed to what nc_audio_source_read hands back. */
#include <stdlib.h>
#include <string.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libavutil/channel_layout.h>
#include <libswresample/swresample.h>
#include "nc_common.h"

#ifdef _WIN32
#include <windows.h>
typedef CRITICAL_SECTION nc_mutex;
#define mutex_init(m) InitializeCriticalSection(m)
#define mutex_destroy(m) DeleteCriticalSection(m)
#define mutex_lock(m) EnterCriticalSection(m)
#define mutex_unlock(m) LeaveCriticalSection(m)
#else
#include <pthread.h>
typedef pthread_mutex_t nc_mutex;
#define mutex_init(m) pthread_mutex_init(m, NULL)
#define mutex_destroy(m) pthread_mutex_destroy(m)
#define mutex_lock(m) pthread_mutex_lock(m)
#define mutex_unlock(m) pthread_mutex_unlock(m)
#endif

#define REVERSE_WINDOW_SECONDS 0.5

typedef struct Source {
    int id;
    AVFormatContext* fmt;
    AVCodecContext* dec;
    SwrContext* swr;
    AVPacket* pkt;
    AVFrame* frm;
    int stream;
    float* buf;          /* decoded samples not yet read: buf[pos..len) */
    int len, pos, cap;
    double skip_until;   /* after a seek, decoded samples before this time are dropped (<0: none) */
    int done;            /* decoder drained */
    int eof;
    int reversed;
    double rev_pos;      /* reversed: source time where the unread part ends */
    double volume, pan, offset;
    float speed;
    struct Source* next;
} Source;

typedef struct Mixer {
    int rate, channels, next_id;
    Source* sources;
    nc_mutex lock;
} Mixer;

static void source_free(Source* s)
{
    swr_free(&s->swr);
    av_frame_free(&s->frm);
    av_packet_free(&s->pkt);
    avcodec_free_context(&s->dec);
    avformat_close_input(&s->fmt);
    free(s->buf);
    free(s);
}

static Source* find_source(Mixer* m, int id)
{
    for (Source* s = m->sources; s; s = s->next)
        if (s->id == id) return s;
    return NULL;
}

/* Positions the decoder at t seconds; samples before t are dropped as they arrive. */
static void decoder_seek(Source* s, double t)
{
    if (t < 0) t = 0;
    av_seek_frame(s->fmt, -1, (int64_t)(t * AV_TIME_BASE), AVSEEK_FLAG_BACKWARD);
    avcodec_flush_buffers(s->dec);
    swr_init(s->swr);
    s->len = s->pos = 0;
    s->skip_until = t;
    s->done = 0;
}

static int reserve(Source* s, int extra)
{
    if (s->pos > 0) {
        memmove(s->buf, s->buf + s->pos, (size_t)(s->len - s->pos) * sizeof(float));
        s->len -= s->pos;
        s->pos = 0;
    }
    if (s->len + extra <= s->cap) return 0;
    int cap = s->len + extra + 8192;
    float* nb = realloc(s->buf, (size_t)cap * sizeof(float));
    if (!nb) return -1;
    s->buf = nb;
    s->cap = cap;
    return 0;
}

/* Converts one decoded frame (or, with frm NULL, what the resampler still holds) into buf. */
static void append(Source* s, Mixer* m, AVFrame* frm)
{
    int in = frm ? frm->nb_samples : 0;
    int max = swr_get_out_samples(s->swr, in);
    if (max <= 0 || reserve(s, max * m->channels) < 0) return;
    uint8_t* dst = (uint8_t*)(s->buf + s->len);
    int got = swr_convert(s->swr, &dst, max, frm ? (const uint8_t**)frm->extended_data : NULL, in);
    if (got <= 0) return;
    int drop = 0;
    if (s->skip_until >= 0 && frm && frm->best_effort_timestamp != AV_NOPTS_VALUE) {
        AVStream* st = s->fmt->streams[s->stream];
        int64_t start = st->start_time != AV_NOPTS_VALUE ? st->start_time : 0;
        double t = (frm->best_effort_timestamp - start) * av_q2d(st->time_base);
        drop = (int)((s->skip_until - t) * m->rate + 0.5);
        if (drop < 0) drop = 0;
        if (drop >= got) return;
    }
    s->skip_until = -1;
    if (drop) memmove(dst, dst + (size_t)drop * m->channels * sizeof(float), (size_t)(got - drop) * m->channels * sizeof(float));
    s->len += (got - drop) * m->channels;
}

/* Decodes until at least one more frame has been converted or the stream ends; 0 or -1 at end. */
static int decode_more(Source* s, Mixer* m)
{
    for (;;) {
        int r = avcodec_receive_frame(s->dec, s->frm);
        if (r == 0) {
            append(s, m, s->frm);
            av_frame_unref(s->frm);
            return 0;
        }
        if (r != AVERROR(EAGAIN)) {
            append(s, m, NULL);
            s->done = 1;
            return -1;
        }
        if (av_read_frame(s->fmt, s->pkt) < 0) {
            avcodec_send_packet(s->dec, NULL);
            continue;
        }
        if (s->pkt->stream_index == s->stream) avcodec_send_packet(s->dec, s->pkt);
        av_packet_unref(s->pkt);
    }
}

/* Reversed sources: decodes the window that ends at rev_pos and turns it round in buf. */
static void fill_reversed(Source* s, Mixer* m)
{
    double start = s->rev_pos - REVERSE_WINDOW_SECONDS;
    if (start < 0) start = 0;
    int want = (int)((s->rev_pos - start) * m->rate + 0.5) * m->channels;
    decoder_seek(s, start);
    while (s->len < want && !s->done) decode_more(s, m);
    if (s->len > want) s->len = want;
    int ch = m->channels;
    for (int a = 0, b = s->len - ch; a < b; a += ch, b -= ch)
        for (int c = 0; c < ch; c++) {
            float t = s->buf[a + c]; s->buf[a + c] = s->buf[b + c]; s->buf[b + c] = t;
        }
    s->rev_pos = start;
}

static void source_seek(Source* s, double t)
{
    s->eof = 0;
    if (s->reversed) {
        s->rev_pos = t;
        s->len = s->pos = 0;
    } else {
        decoder_seek(s, t);
    }
}

NC_API int nc_audio_mixer_create(int sampleRate, int channels, void** mixer)
{
    if (!mixer || sampleRate <= 0 || channels <= 0) return NC_ERR_INVALID_ARG;
    Mixer* m = calloc(1, sizeof(Mixer));
    if (!m) return NC_ERR_OUT_OF_MEMORY;
    m->rate = sampleRate;
    m->channels = channels;
    m->next_id = 1;
    mutex_init(&m->lock);
    *mixer = m;
    return NC_OK;
}

NC_API int nc_audio_mixer_destroy(void* mixer)
{
    Mixer* m = mixer;
    if (!m) return NC_ERR_INVALID_ARG;
    while (m->sources) {
        Source* s = m->sources;
        m->sources = s->next;
        source_free(s);
    }
    mutex_destroy(&m->lock);
    free(m);
    return NC_OK;
}

NC_API int nc_audio_mixer_add_source(void* mixer, const char* path, double sourceOffset, double volume,
                                     double pan, float speed, int isReversed, int* sourceId)
{
    Mixer* m = mixer;
    if (!m || !path || !sourceId) return NC_ERR_INVALID_ARG;
    Source* s = calloc(1, sizeof(Source));
    if (!s) return NC_ERR_OUT_OF_MEMORY;
    const AVCodec* codec = NULL;
    if (avformat_open_input(&s->fmt, path, NULL, NULL) < 0) { free(s); return NC_ERR_NOT_FOUND; }
    int rc = NC_ERR_UNSUPPORTED;
    if (avformat_find_stream_info(s->fmt, NULL) < 0 ||
        (s->stream = av_find_best_stream(s->fmt, AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0)) < 0) goto fail;
    s->dec = avcodec_alloc_context3(codec);
    s->pkt = av_packet_alloc();
    s->frm = av_frame_alloc();
    if (!s->dec || !s->pkt || !s->frm) { rc = NC_ERR_OUT_OF_MEMORY; goto fail; }
    avcodec_parameters_to_context(s->dec, s->fmt->streams[s->stream]->codecpar);
    if (avcodec_open2(s->dec, codec, NULL) < 0) goto fail;

    AVChannelLayout in, out;
    if (s->dec->ch_layout.order == AV_CHANNEL_ORDER_UNSPEC) av_channel_layout_default(&in, s->dec->ch_layout.nb_channels);
    else av_channel_layout_copy(&in, &s->dec->ch_layout);
    av_channel_layout_default(&out, m->channels);
    int sr = swr_alloc_set_opts2(&s->swr, &out, AV_SAMPLE_FMT_FLT, m->rate,
                                 &in, s->dec->sample_fmt, s->dec->sample_rate, 0, NULL);
    static const double mono_to_all[8] = {1, 1, 1, 1, 1, 1, 1, 1};
    if (sr >= 0 && in.nb_channels == 1 && m->channels <= 8) /* mono plays at full level on every channel */
        sr = swr_set_matrix(s->swr, mono_to_all, 1);
    av_channel_layout_uninit(&in);
    av_channel_layout_uninit(&out);
    if (sr < 0 || swr_init(s->swr) < 0) goto fail;

    s->volume = volume; s->pan = pan; s->speed = speed; s->offset = sourceOffset;
    s->reversed = isReversed != 0;
    source_seek(s, sourceOffset);
    mutex_lock(&m->lock);
    s->id = m->next_id++;
    s->next = m->sources;
    m->sources = s;
    mutex_unlock(&m->lock);
    *sourceId = s->id;
    return NC_OK;
fail:
    source_free(s);
    return rc;
}

NC_API int nc_audio_mixer_remove_source(void* mixer, int sourceId)
{
    Mixer* m = mixer;
    if (!m) return NC_ERR_INVALID_ARG;
    mutex_lock(&m->lock);
    Source** p = &m->sources;
    while (*p && (*p)->id != sourceId) p = &(*p)->next;
    Source* s = *p;
    if (s) *p = s->next;
    mutex_unlock(&m->lock);
    if (!s) return NC_ERR_NOT_FOUND;
    source_free(s);
    return NC_OK;
}

NC_API int nc_audio_mixer_update_source(void* mixer, int sourceId, double volume, double pan, double sourceOffset)
{
    Mixer* m = mixer;
    if (!m) return NC_ERR_INVALID_ARG;
    mutex_lock(&m->lock);
    Source* s = find_source(m, sourceId);
    if (s) { s->volume = volume; s->pan = pan; s->offset = sourceOffset; }
    mutex_unlock(&m->lock);
    return s ? NC_OK : NC_ERR_NOT_FOUND;
}

/* Returns the number of floats written (whole sample frames), 0 at the end of the source. */
NC_API int nc_audio_source_read(void* mixer, int sourceId, float* dst, int maxSamples)
{
    Mixer* m = mixer;
    if (!m || !dst || maxSamples < 0) return NC_ERR_INVALID_ARG;
    mutex_lock(&m->lock);
    Source* s = find_source(m, sourceId);
    if (!s) { mutex_unlock(&m->lock); return NC_ERR_NOT_FOUND; }
    int want = maxSamples - maxSamples % m->channels, n = 0;
    while (n < want && !s->eof) {
        if (s->pos == s->len) {
            if (s->reversed) {
                if (s->rev_pos <= 0) { s->eof = 1; break; }
                fill_reversed(s, m);
            } else if (s->done || decode_more(s, m) < 0) {
                if (s->pos == s->len) s->eof = 1;
            }
            continue;
        }
        int k = s->len - s->pos;
        if (k > want - n) k = want - n;
        memcpy(dst + n, s->buf + s->pos, (size_t)k * sizeof(float));
        s->pos += k;
        n += k;
    }
    mutex_unlock(&m->lock);
    return n;
}

NC_API int nc_audio_source_seek(void* mixer, int sourceId, double sourceSeconds)
{
    Mixer* m = mixer;
    if (!m) return NC_ERR_INVALID_ARG;
    mutex_lock(&m->lock);
    Source* s = find_source(m, sourceId);
    if (s) source_seek(s, sourceSeconds);
    mutex_unlock(&m->lock);
    return s ? NC_OK : NC_ERR_NOT_FOUND;
}

NC_API int nc_audio_source_is_eof(void* mixer, int sourceId)
{
    Mixer* m = mixer;
    if (!m) return NC_ERR_INVALID_ARG;
    mutex_lock(&m->lock);
    Source* s = find_source(m, sourceId);
    int eof = s ? s->eof : 1;
    mutex_unlock(&m->lock);
    return eof;
}
