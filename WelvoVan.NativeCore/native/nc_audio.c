/* NativeCore: the audio mixer and its sources. Each source decodes its file to interleaved float
 * samples (the mixer's channel count, stereo in the editor) at the mixer's rate, from its offset,
 * forwards or, when reversed, backwards. Volume, pan and speed are kept with the source; the C#
 * callers apply gain, pan, fades and speed to what nc_audio_source_read hands back, and
 * nc_audio_mixer_read applies volume, pan and speed itself: at the mixer's timeline position t
 * each source stands at offset + t * speed (offset - t * speed when reversed). Also the peaks
 * (nc_audio_peaks_*). */
#include <math.h>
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
#define SEEK_PREROLL_SECONDS 0.1 /* decoded and dropped before a seek target: MP3, AAC and Opus
                                  * decode a frame only from the ones before it */
#define PEAKS_RATE 44100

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
    int have;            /* mixer reads: 0 after a seek, 1 prev and cur held, 2 prev is the last frame */
    double phase;        /* mixer reads: position between prev and cur */
    struct Source* next;
    float hist[];        /* prev and cur, one sample frame each */
} Source;

typedef struct Mixer {
    int rate, channels, next_id;
    double pos;          /* timeline seconds of the next nc_audio_mixer_read */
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

/* Positions the decoder before t seconds; samples before t are dropped as they arrive. */
static void decoder_seek(Source* s, double t)
{
    if (t < 0) t = 0;
    av_seek_frame(s->fmt, -1, (int64_t)(fmax(t - SEEK_PREROLL_SECONDS, 0) * AV_TIME_BASE), AVSEEK_FLAG_BACKWARD);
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
    int64_t held = swr_get_delay(s->swr, m->rate); /* output samples that come before frm's own */
    if (max <= 0 || reserve(s, max * m->channels) < 0) return;
    uint8_t* dst = (uint8_t*)(s->buf + s->len);
    int got = swr_convert(s->swr, &dst, max, frm ? (const uint8_t**)frm->extended_data : NULL, in);
    if (got <= 0 || (!frm && s->skip_until >= 0)) return; /* nothing reached the seek target */
    int drop = 0;
    if (s->skip_until >= 0 && frm->best_effort_timestamp != AV_NOPTS_VALUE) {
        AVStream* st = s->fmt->streams[s->stream];
        int64_t start = st->start_time != AV_NOPTS_VALUE ? st->start_time : 0;
        double t = (frm->best_effort_timestamp - start) * av_q2d(st->time_base);
        drop = (int)((s->skip_until - t) * m->rate + held + 0.5);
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
    s->have = 0;
    if (s->reversed) {
        s->rev_pos = t;
        s->len = s->pos = 0;
    } else {
        decoder_seek(s, t);
    }
}

/* Speeds below 0.05 play at 0.05, as in AudioMixerEngine. */
static double source_speed(Source* s)
{
    return s->speed > 0.05f ? s->speed : 0.05;
}

/* The source time at the mixer's timeline position t. */
static double source_time(Source* s, double t)
{
    return s->reversed ? s->offset - t * source_speed(s) : s->offset + t * source_speed(s);
}

/* Reads up to want floats (whole sample frames) from where the source stands; 0 at its end. */
static int source_pull(Mixer* m, Source* s, float* dst, int want)
{
    int n = 0;
    want -= want % m->channels;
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
    return n;
}

/* Opens path's best audio stream, decoded to the mixer's rate and channels. */
static int source_open(Mixer* m, const char* path, Source** out)
{
    Source* s = calloc(1, sizeof(Source) + 2 * (size_t)m->channels * sizeof(float));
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

    AVChannelLayout in, lay;
    if (s->dec->ch_layout.order == AV_CHANNEL_ORDER_UNSPEC) av_channel_layout_default(&in, s->dec->ch_layout.nb_channels);
    else av_channel_layout_copy(&in, &s->dec->ch_layout);
    av_channel_layout_default(&lay, m->channels);
    int sr = swr_alloc_set_opts2(&s->swr, &lay, AV_SAMPLE_FMT_FLT, m->rate,
                                 &in, s->dec->sample_fmt, s->dec->sample_rate, 0, NULL);
    static const double mono_to_all[8] = {1, 1, 1, 1, 1, 1, 1, 1};
    if (sr >= 0 && in.nb_channels == 1 && m->channels <= 8) /* mono plays at full level on every channel */
        sr = swr_set_matrix(s->swr, mono_to_all, 1);
    av_channel_layout_uninit(&in);
    av_channel_layout_uninit(&lay);
    if (sr < 0 || swr_init(s->swr) < 0) goto fail;
    *out = s;
    return NC_OK;
fail:
    source_free(s);
    return rc;
}

/* Adds the source's next frames, at its speed, volume and pan, into dst; returns how many it had.
 * Frames are interpolated linearly between prev and cur, as AudioMixerEngine does. */
static int mix_source(Mixer* m, Source* s, float* dst, int frames)
{
    int ch = m->channels, n;
    float *prev = s->hist, *cur = s->hist + ch;
    if (!s->have) {
        if (source_pull(m, s, prev, ch) == 0) return 0;
        s->have = source_pull(m, s, cur, ch) > 0 ? 1 : 2;
        s->phase = 0;
    }
    float left = (float)(s->volume * fmin(fmax(1 - s->pan, 0), 1));
    float right = (float)(s->volume * fmin(fmax(1 + s->pan, 0), 1));
    for (n = 0; n < frames; n++) {
        while (s->phase >= 1) {
            if (s->have == 2) return n;
            memcpy(prev, cur, (size_t)ch * sizeof(float));
            if (source_pull(m, s, cur, ch) == 0) s->have = 2;
            s->phase -= 1;
        }
        float f = s->have == 1 ? (float)s->phase : 0;
        for (int c = 0; c < ch; c++)
            dst[n * ch + c] += (prev[c] + (cur[c] - prev[c]) * f) * (ch != 2 ? (float)s->volume : c ? right : left);
        s->phase += source_speed(s);
    }
    return n;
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
    Source* s;
    int rc = source_open(m, path, &s);
    if (rc != NC_OK) return rc;
    s->volume = volume; s->pan = pan; s->speed = speed; s->offset = sourceOffset;
    s->reversed = isReversed != 0;
    mutex_lock(&m->lock);
    source_seek(s, source_time(s, m->pos));
    s->id = m->next_id++;
    s->next = m->sources;
    m->sources = s;
    mutex_unlock(&m->lock);
    *sourceId = s->id;
    return NC_OK;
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
    int n = source_pull(m, s, dst, maxSamples);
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

/* 1 while the source is in the mixer and has not reached its end. */
NC_API int nc_audio_source_is_running(void* mixer, int sourceId)
{
    int eof = nc_audio_source_is_eof(mixer, sourceId);
    return eof < 0 ? eof : !eof;
}

NC_API int nc_audio_mixer_source_count(void* mixer)
{
    Mixer* m = mixer;
    if (!m) return NC_ERR_INVALID_ARG;
    int n = 0;
    mutex_lock(&m->lock);
    for (Source* s = m->sources; s; s = s->next) n++;
    mutex_unlock(&m->lock);
    return n;
}

/* The mix of every source from the mixer's timeline position on. Returns the number of floats
 * written, up to where the longest source ends; the position moves on by maxSamples. */
NC_API int nc_audio_mixer_read(void* mixer, float* dst, int maxSamples)
{
    Mixer* m = mixer;
    if (!m || !dst || maxSamples < 0) return NC_ERR_INVALID_ARG;
    int frames = maxSamples / m->channels, n = 0;
    memset(dst, 0, (size_t)frames * m->channels * sizeof(float));
    mutex_lock(&m->lock);
    for (Source* s = m->sources; s; s = s->next) {
        int k = mix_source(m, s, dst, frames);
        if (k > n) n = k;
    }
    m->pos += (double)frames / m->rate;
    mutex_unlock(&m->lock);
    return n * m->channels;
}

NC_API int nc_audio_mixer_seek(void* mixer, double timelineSeconds)
{
    Mixer* m = mixer;
    if (!m) return NC_ERR_INVALID_ARG;
    mutex_lock(&m->lock);
    m->pos = timelineSeconds;
    for (Source* s = m->sources; s; s = s->next) source_seek(s, source_time(s, timelineSeconds));
    mutex_unlock(&m->lock);
    return NC_OK;
}

/* Peaks: the largest absolute sample of any channel in each 1/peaksPerSecond of the file. The
 * query counts them from the file's duration, so the caller can size the buffer for compute. */
NC_API int nc_audio_peaks_query(const char* path, int peaksPerSecond, int* outCount)
{
    if (!path || !outCount || peaksPerSecond <= 0) return NC_ERR_INVALID_ARG;
    *outCount = 0;
    Mixer m = { .rate = PEAKS_RATE, .channels = 2 };
    Source* s;
    int rc = source_open(&m, path, &s);
    if (rc != NC_OK) return rc;
    if (s->fmt->duration != AV_NOPTS_VALUE)
        *outCount = (int)ceil(s->fmt->duration / (double)AV_TIME_BASE * peaksPerSecond);
    source_free(s);
    return NC_OK;
}

/* Fills outData with up to capacity peaks; outCount is how many the file gave. */
NC_API int nc_audio_peaks_compute(const char* path, int peaksPerSecond, int capacity, float* outData,
                                  int* outCount, float* outMaxPeak)
{
    if (!path || !outData || !outCount || !outMaxPeak || peaksPerSecond <= 0 || capacity < 0) return NC_ERR_INVALID_ARG;
    *outCount = 0;
    *outMaxPeak = 0;
    Mixer m = { .rate = PEAKS_RATE, .channels = 2 };
    Source* s;
    int rc = source_open(&m, path, &s);
    if (rc != NC_OK) return rc;
    memset(outData, 0, (size_t)capacity * sizeof(float));
    float buf[4096];
    int64_t frame = 0;
    int n, count = 0;
    while (frame * peaksPerSecond / PEAKS_RATE < capacity && (n = source_pull(&m, s, buf, 4096)) > 0) {
        for (int i = 0; i < n; i += 2, frame++) {
            int k = (int)(frame * peaksPerSecond / PEAKS_RATE);
            if (k >= capacity) break;
            float v = fmaxf(fabsf(buf[i]), fabsf(buf[i + 1]));
            if (v > outData[k]) outData[k] = v;
            if (v > *outMaxPeak) *outMaxPeak = v;
            count = k + 1;
        }
    }
    source_free(s);
    *outCount = count;
    return NC_OK;
}
