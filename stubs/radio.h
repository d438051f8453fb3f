/* Stand-in for the radio hardware behind the three driver stand-ins (not a real device):
 * one NFM transmitter, a receiver crystal that runs fast, a gain-dependent level and
 * samples paced at the real rate. Shared by rtlsdr.c, sdrplay_api.c and mir_sdr_api.c. */
#ifndef RADIO_H
#define RADIO_H

#include <math.h>
#include <time.h>

#define RADIO_TX_HZ        439755000.0 /* the transmitter's carrier */
#define RADIO_TONE_HZ      1000.0      /* NFM tone */
#define RADIO_DEVIATION_HZ 1000.0      /* peak deviation: the carrier stays the strongest line */
#define RADIO_XTAL_PPM     12.0        /* the receiver's crystal is this many ppm fast */
#define RADIO_REF_GAIN_DB  35.0        /* gain at which the carrier reaches full scale */
#define RADIO_AGC_GAIN_DB  15.0        /* gain the hardware AGC settles at */
#define RADIO_MAX_LEVEL    0.9         /* the carrier's amplitude never passes this */
#define RADIO_NOISE_LEVEL  0.02        /* noise amplitude, relative to the carrier */

typedef struct
{
    volatile double lo_hz;   /* where the local oscillator really is */
    volatile double level;   /* carrier amplitude, 0..RADIO_MAX_LEVEL of full scale */
    double rate;             /* samples per second */
    double phase, t;
    unsigned int seed;
    long long sent;
    struct timespec start;
} radio_t;

/* The LO a dial of dial_hz gives with a correction of ppm parts per million. */
static inline double radio_lo(double dial_hz, double ppm)
{
    return dial_hz * (1.0 + RADIO_XTAL_PPM * 1e-6) / (1.0 + ppm * 1e-6);
}

static inline double radio_level(double gain_db)
{
    double a = pow(10.0, (gain_db - RADIO_REF_GAIN_DB) / 20.0);
    return a > RADIO_MAX_LEVEL ? RADIO_MAX_LEVEL : a;
}

static inline void radio_start(radio_t *r, double rate)
{
    r->rate = rate;
    r->phase = 0.0;
    r->t = 0.0;
    r->seed = 12345u;
    r->sent = 0;
    clock_gettime(CLOCK_MONOTONIC, &r->start);
}

static inline double radio_noise(radio_t *r)
{
    r->seed = r->seed * 1103515245u + 12345u;
    return ((r->seed >> 8) & 0xFFFF) / 32768.0 - 1.0;
}

/* The next sample at the antenna, mixed down by the LO: i and q in -1..1 of full scale. */
static inline void radio_next(radio_t *r, double *i, double *q)
{
    double offset = RADIO_TX_HZ - r->lo_hz;
    double dev = RADIO_DEVIATION_HZ * sin(2.0 * M_PI * RADIO_TONE_HZ * r->t);
    double a = r->level, n = a * RADIO_NOISE_LEVEL;
    r->phase = fmod(r->phase + 2.0 * M_PI * (offset + dev) / r->rate, 2.0 * M_PI);
    r->t += 1.0 / r->rate;
    if (r->t >= 1.0) r->t -= 1.0; /* a whole number of tone periods */
    *i = a * cos(r->phase) + n * radio_noise(r);
    *q = a * sin(r->phase) + n * radio_noise(r);
}

/* count samples as int16 I and Q, the SDRplay libraries' format. */
static inline void radio_fill_i16(radio_t *r, short *xi, short *xq, int count)
{
    int k;
    for (k = 0; k < count; k++)
    {
        double i, q;
        radio_next(r, &i, &q);
        xi[k] = (short)lrint(i * 32767.0);
        xq[k] = (short)lrint(q * 32767.0);
    }
}

/* Sleeps until count more samples are due at the real rate. */
static inline void radio_pace(radio_t *r, int count)
{
    struct timespec now, due;
    double secs;
    r->sent += count;
    secs = r->sent / r->rate;
    due.tv_sec = r->start.tv_sec + (time_t)secs;
    due.tv_nsec = r->start.tv_nsec + (long)((secs - (double)(time_t)secs) * 1e9);
    if (due.tv_nsec >= 1000000000L) { due.tv_sec++; due.tv_nsec -= 1000000000L; }
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (now.tv_sec > due.tv_sec || (now.tv_sec == due.tv_sec && now.tv_nsec >= due.tv_nsec)) return;
    clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
}

#endif
