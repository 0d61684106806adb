/*
 * Stand-in of the Phantom camera device SDK TiX_sdk_32.dll, not the real SDK: the temperature
 * algorithm (vc_tempalg_*), a linear conversion between counts and Kelvin.
 *
 * A black body at T Kelvin gives S(T) = gain * T + offset counts, the scale chosen by the
 * calibration range as ImageTemperatureSource_Phantom reads counts (TemperatureForGraybodyEnergy):
 *   range up to 121 C:  counts = 100 * T              (Kelvin * 100)
 *   range up to 501 C:  counts = 100 * (T - 273.15)   (Celsius * 100)
 *   higher ranges:      counts = 10 * (T - 273.15 - min(Tmin in C, 0))
 * With emissivity e, transmission tau and background temperature Tbg (header ambTemp, Kelvin),
 * a pixel reads P = e*tau*S(T) + (1 - e)*tau*S(Tbg) + (1 - tau)*S(Tbg), as in
 * ImageTemperatureSource_Phantom.ComputePMeasured; the algorithm inverts that.
 */
#include <math.h>
#include <stdlib.h>
#include "phantom_sdk.h"

COUNT_SCALE count_scale(double tminK, double tmaxK)
{
    double tminC = tminK - 273.15, tmaxC = tmaxK - 273.15;
    COUNT_SCALE s = { 100.0, 0.0 };
    if (tmaxC > 501)
    {
        s.gain = 10.0;
        s.offset = -10.0 * (273.15 + (tminC < 0 ? tminC : 0));
    }
    else if (tmaxC > 121)
    {
        s.offset = -27315.0;
    }
    return s;
}

typedef struct
{
    uint32_t pixels;
    double emissivity, tau, tminK, tmaxK;
    double background;  /* counts reflected and passed by the path: ((1 - e)*tau + 1 - tau) * S(Tbg) */
    COUNT_SCALE scale;
} TEMPALG;

static double kelvin_of(const TEMPALG *ta, double pixel)
{
    double objectCounts = (pixel - ta->background) / (ta->emissivity * ta->tau);
    return (objectCounts - ta->scale.offset) / ta->scale.gain;
}

/* Copies what it needs from the header: size, emissivity, ambTemp (Kelvin), tauP, tmin/tmax. */
EXPORT void *vc_tempalg_init(const IR_HEADER *hdr)
{
    if (!hdr || !(hdr->emissivity > 0) || !(hdr->tauP > 0))
        return NULL;
    TEMPALG *ta = calloc(1, sizeof *ta);
    if (!ta)
        return NULL;
    ta->pixels = (uint32_t)hdr->imgWidth * hdr->imgHeight;
    ta->emissivity = hdr->emissivity;
    ta->tau = hdr->tauP;
    ta->tminK = hdr->tmin;
    ta->tmaxK = hdr->tmax;
    ta->scale = count_scale(hdr->tmin, hdr->tmax);
    ta->background = ((1 - ta->emissivity) * ta->tau + 1 - ta->tau)
        * (ta->scale.gain * hdr->ambTemp + ta->scale.offset);
    return ta;
}

EXPORT int vc_tempalg_close_handle(void *ta)
{
    if (!ta)
        return VC_RES_ILLEGAL_TEMPHANDLE;
    free(ta);
    return VC_RES_OK;
}

/* Counts that an object at tempK would give. */
EXPORT int vc_tempalg_getpixel_fromtemp(void *handle, double tempK, int *pixel)
{
    const TEMPALG *ta = handle;
    if (!ta)
        return VC_RES_ILLEGAL_TEMPHANDLE;
    double objectCounts = ta->scale.gain * tempK + ta->scale.offset;
    *pixel = (int)lround(ta->emissivity * ta->tau * objectCounts + ta->background);
    return VC_RES_OK;
}

/* Object temperature (Kelvin) of a pixel; *flag = 0 inside the calibration range, else 1. */
EXPORT int vc_tempalg_gettemp_frompixel(void *handle, int pixel, int *flag, double *tempK)
{
    const TEMPALG *ta = handle;
    if (!ta)
        return VC_RES_ILLEGAL_TEMPHANDLE;
    *tempK = kelvin_of(ta, pixel);
    *flag = (*tempK >= ta->tminK && *tempK <= ta->tmaxK) ? 0 : 1;
    return VC_RES_OK;
}

/* Object temperatures of a whole image (width * height of the init header), in Celsius. */
EXPORT int vc_tempalg_gettemps_fromimage(void *handle, const uint16_t *pixels, float *tempsC)
{
    const TEMPALG *ta = handle;
    if (!ta)
        return VC_RES_ILLEGAL_TEMPHANDLE;
    for (uint32_t i = 0; i < ta->pixels; i++)
        tempsC[i] = (float)(kelvin_of(ta, pixels[i]) - 273.15);
    return VC_RES_OK;
}
