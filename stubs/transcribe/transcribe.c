/*
 * Test stand-in for transcribe.cpp's transcribe.dll, so that
 * src/Diktat.Core/Engine/Transcriber.cs runs unchanged on Linux.
 * It does no speech recognition: it exports exactly the functions declared in
 * TranscribeNative.cs, with structs laid out like its [StructLayout(Sequential)]
 * structs, and transcribe_full_text returns "<n> samples" for the last run.
 *
 * Build: gcc -shared -fPIC -O2 -o transcribe.dll transcribe.c
 */
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

enum { STATUS_OK = 0, STATUS_ERR_ARG = 1, STATUS_ERR_IO = 2, STATUS_ERR_MEM = 3 };
enum { BACKEND_AUTO = 0, BACKEND_CPU = 1 };

/* Layouts mirror TranscribeNative.cs (x86-64: nint = pointer, ulong = uint64_t). */
typedef struct {
    uint64_t struct_size;
    const char *artifact_dir;   /* UTF-8 */
    uint32_t allowed_backends;
} transcribe_backend_init_params;          /* 24 bytes */

typedef struct {
    uint64_t struct_size;
    int32_t backend;
    void *device;
} transcribe_model_load_params;            /* 24 bytes */

typedef struct {
    uint64_t struct_size;
    int32_t n_threads;
    int32_t kv_type;
    int32_t n_ctx;
} transcribe_session_params;               /* 24 bytes */

typedef struct {
    uint64_t struct_size;
    int32_t task;
    int32_t timestamps;
    int32_t pnc;
    int32_t itn;
    int32_t diarize;
    const char *language;
    const char *target_language;
    bool keep_special_tags;
    const char *family;
    int32_t spec_k_drafts;
    const char **vocabulary;
    int32_t n_vocabulary;
    const char *prompt;
    const char *prefix;
} transcribe_run_params;                   /* 104 bytes */

typedef void (*transcribe_log_callback)(int level, const char *msg, void *user_data);

typedef struct { int backend; } transcribe_model;

typedef struct {
    transcribe_model *model;
    int n_samples;       /* samples passed to the last transcribe_run */
    char text[32];       /* "<n> samples" */
} transcribe_session;

static transcribe_log_callback g_log_cb;
static void *g_log_user;

const char *transcribe_version(void) { return "stand-in"; }

const char *transcribe_status_string(int status) { return status == STATUS_OK ? "ok" : "error"; }

size_t transcribe_abi_struct_size(int which)
{
    switch (which) {
    case 0:  return sizeof(transcribe_model_load_params);
    case 1:  return sizeof(transcribe_session_params);
    case 2:  return sizeof(transcribe_run_params);
    case 15: return sizeof(transcribe_backend_init_params);
    default: return 0;
    }
}

void transcribe_log_set(transcribe_log_callback cb, void *user_data)
{
    g_log_cb = cb;
    g_log_user = user_data;
}

void transcribe_backend_init_params_init(transcribe_backend_init_params *p)
{
    if (!p) return;
    *p = (transcribe_backend_init_params){0};
    p->struct_size = sizeof *p;
}

int transcribe_init_backends_ex(transcribe_backend_init_params *p)
{
    (void)p;
    return STATUS_OK;
}

int transcribe_device_count(void) { return 1; }

/* Only the CPU: this machine has no GPU. */
bool transcribe_backend_available(int kind) { return kind == BACKEND_CPU; }

void transcribe_model_load_params_init(transcribe_model_load_params *p)
{
    if (!p) return;
    *p = (transcribe_model_load_params){0};
    p->struct_size = sizeof *p;
    p->backend = BACKEND_AUTO;
}

int transcribe_model_load_file(const char *path, transcribe_model_load_params *p, transcribe_model **out)
{
    if (!path || !out) return STATUS_ERR_ARG;
    *out = NULL;
    FILE *f = fopen(path, "rb");
    if (!f) return STATUS_ERR_IO;
    fclose(f);
    transcribe_model *m = calloc(1, sizeof *m);
    if (!m) return STATUS_ERR_MEM;
    m->backend = p ? p->backend : BACKEND_AUTO;
    *out = m;
    return STATUS_OK;
}

void transcribe_model_free(transcribe_model *model) { free(model); }

const char *transcribe_model_backend(transcribe_model *model)
{
    (void)model;
    return "CPU";
}

void transcribe_session_params_init(transcribe_session_params *p)
{
    if (!p) return;
    *p = (transcribe_session_params){0};
    p->struct_size = sizeof *p;
    p->n_threads = 4;
}

int transcribe_session_init(transcribe_model *model, transcribe_session_params *p, transcribe_session **out)
{
    (void)p; /* may be NULL: defaults */
    if (!model || !out) return STATUS_ERR_ARG;
    *out = NULL;
    transcribe_session *s = calloc(1, sizeof *s);
    if (!s) return STATUS_ERR_MEM;
    s->model = model;
    *out = s;
    return STATUS_OK;
}

void transcribe_session_free(transcribe_session *session) { free(session); }

void transcribe_run_params_init(transcribe_run_params *p)
{
    if (!p) return;
    *p = (transcribe_run_params){0};
    p->struct_size = sizeof *p;
}

int transcribe_run(transcribe_session *session, const float *pcm, int n_samples, transcribe_run_params *p)
{
    (void)p; /* may be NULL: defaults */
    if (!session || n_samples < 0 || (n_samples > 0 && !pcm)) return STATUS_ERR_ARG;
    session->n_samples = n_samples;
    snprintf(session->text, sizeof session->text, "%d samples", n_samples);
    return STATUS_OK;
}

const char *transcribe_full_text(transcribe_session *session)
{
    return session ? session->text : "";
}
