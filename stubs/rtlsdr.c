/* Stand-in for the rtlsdr driver library and an RTL2832U/R820T dongle (not a real device):
 * the calls RtlSdrSource makes, answered from the simulated radio in radio.h. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "radio.h"

typedef void (*rtlsdr_read_async_cb_t)(unsigned char *buf, uint32_t len, void *ctx);

typedef struct
{
    uint32_t freq, rate;
    int ppm, manual, agc, gain;
    volatile int cancel;
    radio_t radio;
} rtlsdr_dev_t;

static const int r820t_gains[] = {
    0, 9, 14, 27, 37, 77, 87, 125, 144, 157, 166, 197, 207, 229, 254,
    280, 297, 328, 338, 364, 372, 386, 402, 421, 434, 439, 445, 480, 496 };
#define GAIN_COUNT ((int)(sizeof(r820t_gains) / sizeof(r820t_gains[0])))

static int claimed; /* the one dongle is open: a second open fails, as a claimed USB device does */

static void retune(rtlsdr_dev_t *dev)
{
    dev->radio.lo_hz = radio_lo(dev->freq, dev->ppm);
    dev->radio.level = radio_level(dev->manual && !dev->agc ? dev->gain / 10.0 : RADIO_AGC_GAIN_DB);
}

uint32_t rtlsdr_get_device_count(void) { return 1; }

const char *rtlsdr_get_device_name(uint32_t index)
{
    return index == 0 ? "Generic RTL2832U OEM" : "";
}

int rtlsdr_get_device_usb_strings(uint32_t index, char *manufact, char *product, char *serial)
{
    if (index != 0) return -1;
    if (manufact) strcpy(manufact, "Realtek");
    if (product) strcpy(product, "RTL2838UHIDIR");
    if (serial) strcpy(serial, "00000001");
    return 0;
}

int rtlsdr_open(rtlsdr_dev_t **out, uint32_t index)
{
    rtlsdr_dev_t *dev;
    *out = NULL;
    if (index != 0 || claimed) return -1;
    claimed = 1;
    dev = calloc(1, sizeof(*dev));
    dev->freq = 100000000u;
    dev->rate = 2048000u;
    retune(dev);
    *out = dev;
    return 0;
}

int rtlsdr_close(rtlsdr_dev_t *dev)
{
    if (!dev) return -1;
    free(dev);
    claimed = 0;
    return 0;
}

int rtlsdr_set_center_freq(rtlsdr_dev_t *dev, uint32_t freq) { dev->freq = freq; retune(dev); return 0; }
uint32_t rtlsdr_get_center_freq(rtlsdr_dev_t *dev) { return dev->freq; }
int rtlsdr_set_freq_correction(rtlsdr_dev_t *dev, int ppm) { dev->ppm = ppm; retune(dev); return 0; }
int rtlsdr_set_sample_rate(rtlsdr_dev_t *dev, uint32_t rate) { dev->rate = rate; return 0; }
uint32_t rtlsdr_get_sample_rate(rtlsdr_dev_t *dev) { return dev->rate; }
int rtlsdr_set_tuner_gain_mode(rtlsdr_dev_t *dev, int manual) { dev->manual = manual; retune(dev); return 0; }
int rtlsdr_set_agc_mode(rtlsdr_dev_t *dev, int on) { dev->agc = on; retune(dev); return 0; }
int rtlsdr_reset_buffer(rtlsdr_dev_t *dev) { (void)dev; return 0; }
int rtlsdr_cancel_async(rtlsdr_dev_t *dev) { dev->cancel = 1; return 0; }

int rtlsdr_get_tuner_gains(rtlsdr_dev_t *dev, int *gains)
{
    (void)dev;
    if (gains) memcpy(gains, r820t_gains, sizeof(r820t_gains));
    return GAIN_COUNT;
}

int rtlsdr_set_tuner_gain(rtlsdr_dev_t *dev, int gain) { dev->gain = gain; retune(dev); return 0; }

static unsigned char to_u8(double x)
{
    double v = floor(127.5 + 127.5 * x + 0.5);
    return (unsigned char)(v < 0.0 ? 0.0 : v > 255.0 ? 255.0 : v);
}

/* Blocks, handing buffers of interleaved offset-binary I/Q bytes to cb, until rtlsdr_cancel_async. */
int rtlsdr_read_async(rtlsdr_dev_t *dev, rtlsdr_read_async_cb_t cb, void *ctx, uint32_t buf_num, uint32_t buf_len)
{
    unsigned char *buf;
    (void)buf_num;
    if (buf_len == 0) buf_len = 16 * 32 * 512;
    buf = malloc(buf_len);
    radio_start(&dev->radio, dev->rate);
    while (!dev->cancel)
    {
        uint32_t k;
        for (k = 0; k + 1 < buf_len; k += 2)
        {
            double i, q;
            radio_next(&dev->radio, &i, &q);
            buf[k] = to_u8(i);
            buf[k + 1] = to_u8(q);
        }
        radio_pace(&dev->radio, (int)(buf_len / 2));
        if (!dev->cancel) cb(buf, buf_len, ctx);
    }
    free(buf);
    return 0;
}
