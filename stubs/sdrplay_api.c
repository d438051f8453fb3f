/* Stand-in for the sdrplay_api library and one RSP1A (not a real device): the calls
 * SdrPlaySource makes, streaming from the simulated radio in radio.h. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include "radio.h"

#define BLOCK 8192

enum { Success = 0, Fail = 1, InvalidParam = 2 };
#define UPDATE_DEV_PPM   0x00000002
#define UPDATE_TUNER_GR  0x00008000
#define UPDATE_TUNER_FRF 0x00020000
#define UPDATE_CTRL_AGC  0x01000000

typedef void (*stream_cb_t)(short *xi, short *xq, void *params, unsigned int num, unsigned int reset, void *ctx);
typedef void (*event_cb_t)(int id, int tuner, void *params, void *ctx);

typedef struct
{
    char SerNo[64];
    unsigned char hwVer;
    int tuner;
    int rspDuoMode;
    double rspDuoSampleFreq;
    void *dev;
} DeviceT;

typedef struct
{
    stream_cb_t StreamACbFn;
    stream_cb_t StreamBCbFn;
    event_cb_t EventCbFn;
} CallbackFnsT;

/* The parameter blocks, at the byte offsets SdrPlaySource writes. */
#define DEV_PPM 0      /* double */
#define DEV_FS 8       /* double */
#define CH_GR 12       /* int */
#define CH_RF 40       /* double */
#define CH_AGC 80      /* int, 0 = off */

static struct
{
    double dev_params[8];
    double channel_a[16];
    void *blocks[3];
    CallbackFnsT cb;
    void *ctx;
    double ppm, rf;
    int gr, agc;
    volatile int running;
    pthread_t thread;
    radio_t radio;
} rsp;

static double get_double(void *block, int off) { double v; memcpy(&v, (char *)block + off, 8); return v; }
static int get_int(void *block, int off) { int v; memcpy(&v, (char *)block + off, 4); return v; }

static void retune(void)
{
    rsp.radio.lo_hz = radio_lo(rsp.rf, rsp.ppm);
    rsp.radio.level = radio_level(rsp.agc ? RADIO_AGC_GAIN_DB : 59 - rsp.gr);
}

int sdrplay_api_Open(void) { return Success; }
int sdrplay_api_ApiVersion(float *ver) { *ver = 3.07f; return Success; }
int sdrplay_api_LockDeviceApi(void) { return Success; }
int sdrplay_api_UnlockDeviceApi(void) { return Success; }

int sdrplay_api_GetDevices(DeviceT *devs, unsigned int *num, unsigned int max)
{
    *num = 0;
    if (max < 1) return InvalidParam;
    memset(&devs[0], 0, sizeof(DeviceT));
    strcpy(devs[0].SerNo, "1804000001");
    devs[0].hwVer = 255; /* RSP1A */
    devs[0].tuner = 1;
    devs[0].dev = &rsp;
    *num = 1;
    return Success;
}

int sdrplay_api_SelectDevice(DeviceT *dev) { return dev->dev == &rsp ? Success : InvalidParam; }
int sdrplay_api_ReleaseDevice(DeviceT *dev) { (void)dev; return Success; }

const char *sdrplay_api_GetErrorString(int err)
{
    switch (err)
    {
        case Success: return "Success";
        case InvalidParam: return "Invalid parameter";
        default: return "Fail";
    }
}

int sdrplay_api_GetDeviceParams(void *dev, void ***params)
{
    if (dev != &rsp) return InvalidParam;
    rsp.blocks[0] = rsp.dev_params;
    rsp.blocks[1] = rsp.channel_a;
    rsp.blocks[2] = NULL;
    *params = rsp.blocks;
    return Success;
}

static void *stream(void *arg)
{
    short xi[BLOCK], xq[BLOCK];
    unsigned int reset = 1;
    (void)arg;
    while (rsp.running)
    {
        radio_fill_i16(&rsp.radio, xi, xq, BLOCK);
        radio_pace(&rsp.radio, BLOCK);
        if (rsp.running) rsp.cb.StreamACbFn(xi, xq, NULL, BLOCK, reset, rsp.ctx);
        reset = 0;
    }
    return NULL;
}

int sdrplay_api_Init(void *dev, CallbackFnsT *fns, void *ctx)
{
    if (dev != &rsp || rsp.running) return Fail;
    rsp.cb = *fns;
    rsp.ctx = ctx;
    rsp.ppm = get_double(rsp.dev_params, DEV_PPM);
    rsp.rf = get_double(rsp.channel_a, CH_RF);
    rsp.gr = get_int(rsp.channel_a, CH_GR);
    rsp.agc = get_int(rsp.channel_a, CH_AGC);
    radio_start(&rsp.radio, get_double(rsp.dev_params, DEV_FS));
    retune();
    rsp.running = 1;
    if (pthread_create(&rsp.thread, NULL, stream, NULL) != 0) { rsp.running = 0; return Fail; }
    return Success;
}

int sdrplay_api_Uninit(void *dev)
{
    if (dev != &rsp || !rsp.running) return Fail;
    rsp.running = 0;
    pthread_join(rsp.thread, NULL);
    return Success;
}

/* Closing the API ends the session of a device still streaming. */
int sdrplay_api_Close(void)
{
    if (rsp.running) { rsp.running = 0; pthread_join(rsp.thread, NULL); }
    return Success;
}

/* Takes up the fields that the reason flags name. */
int sdrplay_api_Update(void *dev, int tuner, int reason, int reason_ext)
{
    (void)tuner; (void)reason_ext;
    if (dev != &rsp) return InvalidParam;
    if (reason & UPDATE_DEV_PPM) rsp.ppm = get_double(rsp.dev_params, DEV_PPM);
    if (reason & UPDATE_TUNER_GR) rsp.gr = get_int(rsp.channel_a, CH_GR);
    if (reason & UPDATE_TUNER_FRF) rsp.rf = get_double(rsp.channel_a, CH_RF);
    if (reason & UPDATE_CTRL_AGC) rsp.agc = get_int(rsp.channel_a, CH_AGC);
    retune();
    return Success;
}
