/*
 * Stand-in model: a tank with the FMI 2.0 Co-Simulation interface, written for this project's
 * tests in place of an FMU that a user brings from a modelling tool. The level integrates the
 * inflow minus an outflow of outflowCoefficient * level while the valve is open; the outputs are
 * the level, the number of steps taken, an overflow flag (level above 10) and the label echoed.
 * Value references follow modelDescription.xml beside this file.
 */
#include <stdlib.h>
#include <string.h>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

typedef void *fmi2Component;
typedef unsigned int fmi2ValueReference;
typedef int fmi2Boolean;
typedef const char *fmi2String;
enum { fmi2OK = 0, fmi2Error = 3 };
enum { VR_INFLOW, VR_VALVE, VR_LABEL, VR_COEFF, VR_LEVEL, VR_STEPS, VR_OVERFLOW, VR_ECHO, VR_OUTFLOW };

typedef struct {
    void (*logger)(void *, fmi2String, int, fmi2String, fmi2String, ...);
    void *(*allocateMemory)(size_t, size_t);
    void (*freeMemory)(void *);
    void *stepFinished;
    void *componentEnvironment;
} Callbacks;

typedef struct {
    Callbacks cb;
    double inflow, coeff, level, outflow, time;
    int valve, steps;
    char label[256];
} Tank;

static void start_values(Tank *t)
{
    t->inflow = 1.0; t->valve = 0; t->coeff = 0.5;
    t->level = 0.0; t->outflow = 0.0; t->time = 0.0; t->steps = 0;
    strcpy(t->label, "tank");
}

static int fail(Tank *t, fmi2String message)
{
    t->cb.logger(t->cb.componentEnvironment, "Tank", fmi2Error, "error", message);
    return fmi2Error;
}

EXPORT fmi2Component fmi2Instantiate(fmi2String name, int type, fmi2String guid, fmi2String resources,
                                     const Callbacks *cb, fmi2Boolean visible, fmi2Boolean loggingOn)
{
    (void)name; (void)resources; (void)visible; (void)loggingOn;
    if (type != 1 || strcmp(guid, "{5f1c7a0e-8d2b-4c6e-9a41-3b7e2d9c0f15}") != 0) return NULL;
    Tank *t = cb->allocateMemory(1, sizeof(Tank));
    if (!t) return NULL;
    t->cb = *cb;
    start_values(t);
    return t;
}

EXPORT void fmi2FreeInstance(fmi2Component c) { Tank *t = c; t->cb.freeMemory(t); }

EXPORT int fmi2SetupExperiment(fmi2Component c, fmi2Boolean tolDefined, double tol, double start,
                               fmi2Boolean stopDefined, double stop)
{
    (void)tolDefined; (void)tol; (void)stopDefined; (void)stop;
    ((Tank *)c)->time = start;
    return fmi2OK;
}

EXPORT int fmi2EnterInitializationMode(fmi2Component c) { (void)c; return fmi2OK; }
EXPORT int fmi2ExitInitializationMode(fmi2Component c) { (void)c; return fmi2OK; }
EXPORT int fmi2Terminate(fmi2Component c) { (void)c; return fmi2OK; }
EXPORT int fmi2Reset(fmi2Component c) { start_values(c); return fmi2OK; }

EXPORT int fmi2DoStep(fmi2Component c, double current, double h, fmi2Boolean noSetPrior)
{
    Tank *t = c;
    (void)noSetPrior;
    if (h <= 0) return fail(t, "step size must be positive");
    t->outflow = t->valve ? t->coeff * t->level : 0.0;
    t->level += (t->inflow - t->outflow) * h;
    if (t->level < 0) t->level = 0;
    t->time = current + h;
    t->steps++;
    return fmi2OK;
}

EXPORT int fmi2GetReal(fmi2Component c, const fmi2ValueReference vr[], size_t n, double v[])
{
    Tank *t = c;
    for (size_t i = 0; i < n; i++) {
        switch (vr[i]) {
        case VR_INFLOW: v[i] = t->inflow; break;
        case VR_COEFF: v[i] = t->coeff; break;
        case VR_LEVEL: v[i] = t->level; break;
        case VR_OUTFLOW: v[i] = t->outflow; break;
        default: return fail(t, "no Real variable with this value reference");
        }
    }
    return fmi2OK;
}

EXPORT int fmi2SetReal(fmi2Component c, const fmi2ValueReference vr[], size_t n, const double v[])
{
    Tank *t = c;
    for (size_t i = 0; i < n; i++) {
        if (vr[i] == VR_INFLOW) t->inflow = v[i];
        else if (vr[i] == VR_COEFF) t->coeff = v[i];
        else return fail(t, "no settable Real variable with this value reference");
    }
    return fmi2OK;
}

EXPORT int fmi2GetInteger(fmi2Component c, const fmi2ValueReference vr[], size_t n, int v[])
{
    Tank *t = c;
    for (size_t i = 0; i < n; i++) {
        if (vr[i] != VR_STEPS) return fail(t, "no Integer variable with this value reference");
        v[i] = t->steps;
    }
    return fmi2OK;
}

EXPORT int fmi2SetInteger(fmi2Component c, const fmi2ValueReference vr[], size_t n, const int v[])
{
    (void)vr; (void)v;
    return n == 0 ? fmi2OK : fail(c, "no settable Integer variable");
}

EXPORT int fmi2GetBoolean(fmi2Component c, const fmi2ValueReference vr[], size_t n, fmi2Boolean v[])
{
    Tank *t = c;
    for (size_t i = 0; i < n; i++) {
        if (vr[i] == VR_VALVE) v[i] = t->valve;
        else if (vr[i] == VR_OVERFLOW) v[i] = t->level > 10.0;
        else return fail(t, "no Boolean variable with this value reference");
    }
    return fmi2OK;
}

EXPORT int fmi2SetBoolean(fmi2Component c, const fmi2ValueReference vr[], size_t n, const fmi2Boolean v[])
{
    Tank *t = c;
    for (size_t i = 0; i < n; i++) {
        if (vr[i] != VR_VALVE) return fail(t, "no settable Boolean variable with this value reference");
        t->valve = v[i] != 0;
    }
    return fmi2OK;
}

EXPORT int fmi2GetString(fmi2Component c, const fmi2ValueReference vr[], size_t n, fmi2String v[])
{
    Tank *t = c;
    for (size_t i = 0; i < n; i++) {
        if (vr[i] != VR_LABEL && vr[i] != VR_ECHO) return fail(t, "no String variable with this value reference");
        v[i] = t->label;
    }
    return fmi2OK;
}

EXPORT int fmi2SetString(fmi2Component c, const fmi2ValueReference vr[], size_t n, const fmi2String v[])
{
    Tank *t = c;
    for (size_t i = 0; i < n; i++) {
        if (vr[i] != VR_LABEL) return fail(t, "no settable String variable with this value reference");
        strncpy(t->label, v[i], sizeof t->label - 1);
        t->label[sizeof t->label - 1] = '\0';
    }
    return fmi2OK;
}
