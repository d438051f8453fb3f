/* Stand-in for the legacy mir_sdr_api library and an SDRplay RSP (not a real device): the calls
 * MirSdrSource makes, reading packets from the simulated radio in radio.h. The library has no
 * frequency correction of its own, and a retune stays within the band it was started in. */
#include <string.h>
#include "radio.h"

#define PACKET 1008

enum { Success = 0, Fail = 1, InvalidParam = 2, OutOfRange = 3, NotInitialised = 7 };

static const double band_top_mhz[] = { 12, 30, 60, 120, 250, 375, 395, 420, 1000, 2000 };
#define BANDS ((int)(sizeof(band_top_mhz) / sizeof(band_top_mhz[0])))

static struct
{
    int inited, band, gr;
    volatile double rf_hz;
    int gr_changed, rf_changed, fs_changed;
    unsigned int first_sample;
    radio_t radio;
} mir;

static int band_of(double hz)
{
    int b;
    for (b = 0; b < BANDS - 1; b++)
        if (hz < band_top_mhz[b] * 1e6) return b;
    return BANDS - 1;
}

static void retune(void)
{
    mir.radio.lo_hz = radio_lo(mir.rf_hz, 0.0);
    mir.radio.level = radio_level(59 - mir.gr);
}

int mir_sdr_ApiVersion(float *version) { *version = 1.97f; return Success; }

int mir_sdr_Init(int gr, double fs_mhz, double rf_mhz, int bw, int if_type, int *samples_per_packet)
{
    (void)bw; (void)if_type;
    if (mir.inited) return Fail;
    if (fs_mhz <= 0.0 || rf_mhz <= 0.0) return InvalidParam;
    mir.gr = gr;
    mir.rf_hz = rf_mhz * 1e6;
    mir.band = band_of(mir.rf_hz);
    mir.first_sample = 0;
    mir.gr_changed = mir.rf_changed = mir.fs_changed = 0;
    radio_start(&mir.radio, fs_mhz * 1e6);
    retune();
    *samples_per_packet = PACKET;
    mir.inited = 1;
    return Success;
}

int mir_sdr_Uninit(void)
{
    if (!mir.inited) return NotInitialised;
    mir.inited = 0;
    return Success;
}

/* Blocks until the next packet of PACKET samples is due. */
int mir_sdr_ReadPacket(short *xi, short *xq, unsigned int *first, int *gr_changed, int *rf_changed, int *fs_changed)
{
    if (!mir.inited) return NotInitialised;
    radio_fill_i16(&mir.radio, xi, xq, PACKET);
    radio_pace(&mir.radio, PACKET);
    *first = mir.first_sample;
    mir.first_sample += PACKET;
    /* Each change is reported with the first packet after it took effect. */
    *gr_changed = mir.gr_changed;
    *rf_changed = mir.rf_changed;
    *fs_changed = mir.fs_changed;
    mir.gr_changed = mir.rf_changed = mir.fs_changed = 0;
    return Success;
}

int mir_sdr_SetRf(double rf_hz, int abs, int sync_update)
{
    double to = abs ? rf_hz : mir.rf_hz + rf_hz;
    (void)sync_update;
    if (!mir.inited) return NotInitialised;
    if (band_of(to) != mir.band) return OutOfRange;
    mir.rf_hz = to;
    mir.rf_changed = 1;
    retune();
    return Success;
}

int mir_sdr_SetGr(int gr, int abs, int sync_update)
{
    int to = abs ? gr : mir.gr + gr;
    (void)sync_update;
    if (!mir.inited) return NotInitialised;
    if (to < 0 || to > 102) return OutOfRange;
    mir.gr = to;
    mir.gr_changed = 1;
    retune();
    return Success;
}

int mir_sdr_SetFs(double fs_hz, int abs, int sync_update, int recal)
{
    double to = abs ? fs_hz : mir.radio.rate + fs_hz;
    (void)sync_update; (void)recal;
    if (!mir.inited) return NotInitialised;
    if (to <= 0.0) return OutOfRange;
    radio_start(&mir.radio, to);
    mir.fs_changed = 1;
    return Success;
}

int mir_sdr_SetGrParams(int minimum_gr, int lna_gr_threshold) { (void)minimum_gr; (void)lna_gr_threshold; return Success; }
int mir_sdr_SetDcMode(int dc_cal, int speed_up) { (void)dc_cal; (void)speed_up; return Success; }
int mir_sdr_SetParam(int id, int value) { (void)id; (void)value; return Success; }

int mir_sdr_ResetUpdateFlags(int reset_gr, int reset_rf, int reset_fs)
{
    if (reset_gr) mir.gr_changed = 0;
    if (reset_rf) mir.rf_changed = 0;
    if (reset_fs) mir.fs_changed = 0;
    return Success;
}
