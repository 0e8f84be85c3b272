/* Stand-in for the PelroVel native core (PelroVelCore.dll on Windows, libPelroVelCore.so
 * elsewhere). The real core (LAN discovery, pairing, remote sessions, updater) is not part of
 * this repository; this file has only the calls src/NativeClient.cs makes and answers them from
 * a profile folder instead of the network:
 * - PELROVEL_PROFILE names the profile folder, else PelroVel in the local application data
 *   folder; a smoke open uses a fresh temporary profile with no update feed.
 * - peers.txt in the profile lists the devices "on the network", a line each: id|name|device id.
 * - settings.ini in the profile holds the device id and settings, written by save and close.
 * - PELROVEL_UPDATE_FEED names an update feed folder: version.txt holds the offered version,
 *   package.bin the package that prepare copies into the profile's Updates folder.
 * - A session is state only: no video or audio flows, so its media fields stay unknown.
 * Build: gcc -shared -fPIC -o libPelroVelCore.so PelroVelCore.c (PelroVelCore.dll on Windows). */
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#ifdef _WIN32
#include <direct.h>
#include <process.h>
#define EXPORT __declspec(dllexport)
#define SEP "\\"
#define make_dir(path) _mkdir(path)
#define process_id() _getpid()
#else
#include <unistd.h>
#define EXPORT __attribute__((visibility("default")))
#define SEP "/"
#define make_dir(path) mkdir(path, 0755)
#define process_id() getpid()
#endif

#define CORE_VERSION "1.0.0"
#define TEXT 1024
#define MAX_PEERS 64

typedef void (*signal_fn)(int kind);
typedef struct { char id[TEXT], name[TEXT], device_id[TEXT]; } peer;

static struct {
    int open, host, audio, automatic;
    char profile[TEXT], logs[TEXT], feed[TEXT], device_id[40], status[TEXT], error[TEXT];
    peer peers[MAX_PEERS], paired[MAX_PEERS], target;
    int peer_count, paired_count;
    int pairing, identity_changed, control, session, audio_active, update_pending;
    long long next_id, session_id;
    char request[32], code[8], update_version[64];
    signal_fn signal;
} core;

static char *json;
static size_t json_length, json_capacity;

static int fail(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(core.error, sizeof core.error, format, args);
    va_end(args);
    return -1;
}

static void emit(int kind) { if (core.signal) core.signal(kind); }

static void trim(char *line) { line[strcspn(line, "\r\n")] = 0; }

static int make_dirs(const char *path)
{
    char part[TEXT];
    struct stat info;
    size_t length = strlen(path);
    for (size_t i = 1; i <= length && i < TEXT; i++)
        if (path[i] == '/' || path[i] == '\\' || path[i] == 0) {
            memcpy(part, path, i);
            part[i] = 0;
            make_dir(part);
        }
    return stat(path, &info) == 0 ? 0 : fail("Cannot create the folder %s: %s", path, strerror(errno));
}

static void log_line(const char *format, const char *value)
{
    char path[TEXT * 2], stamp[32];
    time_t now = time(NULL);
    snprintf(path, sizeof path, "%s" SEP "PelroVel.log", core.logs);
    FILE *file = fopen(path, "a");
    if (!file) return;
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(file, "%s ", stamp);
    fprintf(file, format, value);
    fputc('\n', file);
    fclose(file);
}

static void read_peers(void)
{
    char path[TEXT * 2], line[TEXT * 3];
    snprintf(path, sizeof path, "%s" SEP "peers.txt", core.profile);
    core.peer_count = 0;
    FILE *file = fopen(path, "r");
    if (!file) return;
    while (core.peer_count < MAX_PEERS && fgets(line, sizeof line, file)) {
        trim(line);
        char *name = strchr(line, '|'), *device_id = name ? strchr(name + 1, '|') : NULL;
        if (!device_id) continue;
        *name++ = 0;
        *device_id++ = 0;
        peer *row = &core.peers[core.peer_count++];
        snprintf(row->id, TEXT, "%s", line);
        snprintf(row->name, TEXT, "%s", name);
        snprintf(row->device_id, TEXT, "%s", device_id);
    }
    fclose(file);
}

static int save_settings(void)
{
    char path[TEXT * 2];
    snprintf(path, sizeof path, "%s" SEP "settings.ini", core.profile);
    FILE *file = fopen(path, "w");
    if (!file) return fail("Cannot save settings to %s: %s", path, strerror(errno));
    fprintf(file, "deviceId=%s\nhostSharing=%d\nincludeAudio=%d\nautomaticUpdates=%d\n",
            core.device_id, core.host, core.audio, core.automatic);
    return fclose(file) == 0 ? 0 : fail("Cannot save settings to %s: %s", path, strerror(errno));
}

static void load_settings(void)
{
    char path[TEXT * 2], line[TEXT];
    snprintf(path, sizeof path, "%s" SEP "settings.ini", core.profile);
    FILE *file = fopen(path, "r");
    if (!file) return;
    while (fgets(line, sizeof line, file)) {
        trim(line);
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        if (!strcmp(line, "deviceId")) snprintf(core.device_id, sizeof core.device_id, "%s", value);
        else if (!strcmp(line, "hostSharing")) core.host = atoi(value);
        else if (!strcmp(line, "includeAudio")) core.audio = atoi(value);
        else if (!strcmp(line, "automaticUpdates")) core.automatic = atoi(value);
    }
    fclose(file);
}

EXPORT const char *pv_error(void) { return core.error; }

EXPORT int pv_open(int smoke)
{
    const char *setting = getenv("PELROVEL_PROFILE"), *feed = getenv("PELROVEL_UPDATE_FEED");
    const char *local = getenv("LOCALAPPDATA"), *home = getenv("HOME");
    const char *temp = getenv("TMPDIR") ? getenv("TMPDIR") : getenv("TEMP") ? getenv("TEMP") : "/tmp";
    signal_fn signal = core.signal;
    memset(&core, 0, sizeof core);
    core.signal = signal;
    core.automatic = 1;
    static int seeded;
    if (!seeded++) srand((unsigned)time(NULL) ^ (unsigned)process_id());
    if (smoke)
        snprintf(core.profile, TEXT, "%s" SEP "PelroVel-smoke-%d-%lld", temp, (int)process_id(), (long long)time(NULL));
    else if (setting && *setting)
        snprintf(core.profile, TEXT, "%s", setting);
    else if (local)
        snprintf(core.profile, TEXT, "%s" SEP "PelroVel", local);
    else
        snprintf(core.profile, TEXT, "%s/.local/share/PelroVel", home ? home : ".");
    snprintf(core.feed, TEXT, "%s", !smoke && feed ? feed : "");
    snprintf(core.logs, TEXT, "%s" SEP "Logs", core.profile);
    if (make_dirs(core.profile) || make_dirs(core.logs)) return -1;
    load_settings();
    if (!core.device_id[0]) {
        unsigned char bytes[16];
        for (int i = 0; i < 16; i++) bytes[i] = (unsigned char)(rand() >> 3);
        bytes[6] = (bytes[6] & 0x0f) | 0x40;
        bytes[8] = (bytes[8] & 0x3f) | 0x80;
        char *out = core.device_id;
        for (int i = 0; i < 16; i++)
            out += sprintf(out, "%s%02x", i == 4 || i == 6 || i == 8 || i == 10 ? "-" : "", bytes[i]);
        if (save_settings()) return -1;
    }
    snprintf(core.status, TEXT, "Ready");
    core.open = 1;
    return 0;
}

static void append(const char *format, ...)
{
    va_list args;
    for (;;) {
        va_start(args, format);
        int needed = vsnprintf(json ? json + json_length : NULL, json_capacity - json_length, format, args);
        va_end(args);
        if (needed >= 0 && json_length + (size_t)needed < json_capacity) {
            json_length += (size_t)needed;
            return;
        }
        json_capacity = json_capacity * 2 + (size_t)needed + 256;
        json = realloc(json, json_capacity);
    }
}

static void append_string(const char *name, const char *value)
{
    append("\"%s\":\"", name);
    for (const unsigned char *c = (const unsigned char *)value; *c; c++)
        if (*c == '"' || *c == '\\') append("\\%c", *c);
        else if (*c < 0x20) append("\\u%04x", *c);
        else append("%c", *c);
    append("\",");
}

EXPORT const char *pv_read(void)
{
    if (!core.open) {
        fail("The core is not open.");
        return NULL;
    }
    read_peers();
    json_length = 0;
    append("{");
    append_string("status", core.status);
    append_string("logDirectory", core.logs);
    append_string("deviceId", core.device_id);
    append_string("remoteDeviceName", core.session ? core.target.name : "");
    append("\"canSendText\":%s,\"streaming\":%s,\"busy\":%s,\"updateAvailable\":%s,\"hostEnabled\":%s,",
           core.session && core.control ? "true" : "false", core.session ? "true" : "false",
           core.session || core.pairing ? "true" : "false", core.feed[0] ? "true" : "false",
           core.host ? "true" : "false");
    append("\"includeAudio\":%s,\"automaticUpdates\":%s,\"audioActive\":%s,\"sessionId\":%lld,",
           core.audio ? "true" : "false", core.automatic ? "true" : "false",
           core.session && core.audio_active ? "true" : "false", core.session ? core.session_id : 0);
    append("\"videoHardware\":null,\"measuredControlRttMs\":null,\"pairing\":");
    if (core.pairing) {
        append("{");
        append_string("requestId", core.request);
        append_string("peerName", core.target.name);
        append_string("code", core.code);
        append("\"identityChanged\":%s},", core.identity_changed ? "true" : "false");
    } else append("null,");
    append("\"devices\":[");
    for (int i = 0; i < core.peer_count; i++) {
        append(i ? ",{" : "{");
        append_string("id", core.peers[i].id);
        append_string("name", core.peers[i].name);
        append_string("deviceId", core.peers[i].device_id);
        json[json_length - 1] = '}';
    }
    append("]}");
    return json;
}

static peer *find(peer *rows, int count, const char *id)
{
    for (int i = 0; i < count; i++)
        if (!strcmp(rows[i].id, id)) return &rows[i];
    return NULL;
}

static void start_session(void)
{
    core.session = 1;
    core.session_id = ++core.next_id;
    core.audio_active = core.audio;
    snprintf(core.status, TEXT, "%s %s", core.control ? "Controlling" : "Viewing", core.target.name);
}

static void end_session(const char *status)
{
    if (core.session || core.pairing) snprintf(core.status, TEXT, "%s", status);
    core.session = core.pairing = 0;
}

/* The code is the same on both computers: it hashes the two device ids in sorted order. */
static void pairing_code(const char *remote)
{
    const char *first = strcmp(core.device_id, remote) < 0 ? core.device_id : remote;
    char joined[TEXT * 2];
    unsigned long hash = 2166136261u;
    snprintf(joined, sizeof joined, "%s|%s", first, first == remote ? core.device_id : remote);
    for (const char *c = joined; *c; c++) hash = ((hash ^ (unsigned char)*c) * 16777619u) & 0xffffffffu;
    hash %= 1000000;
    snprintf(core.code, sizeof core.code, "%03lu %03lu", hash / 1000, hash % 1000);
}

static int connect_to(const char *id, int control)
{
    read_peers();
    peer *row = find(core.peers, core.peer_count, id), *known = find(core.paired, core.paired_count, id);
    if (!row) return fail("No device with id \"%s\" is on the network.", id);
    if (core.session || core.pairing) return fail("Another connection is active.");
    core.target = *row;
    core.control = control;
    if (known && !strcmp(known->device_id, row->device_id)) {
        start_session();
        return 0;
    }
    core.pairing = 1;
    core.identity_changed = known != NULL;
    snprintf(core.request, sizeof core.request, "pair-%lld", ++core.next_id);
    pairing_code(row->device_id);
    snprintf(core.status, TEXT, "Pairing with %s", row->name);
    return 0;
}

static int answer_pairing(const char *request, int accept)
{
    if (!core.pairing || strcmp(request, core.request)) return fail("No pairing request \"%s\" is waiting.", request);
    core.pairing = 0;
    if (!accept) {
        snprintf(core.status, TEXT, "Pairing with %s was rejected", core.target.name);
        return 0;
    }
    peer *known = find(core.paired, core.paired_count, core.target.id);
    if (!known && core.paired_count < MAX_PEERS) known = &core.paired[core.paired_count++];
    if (known) *known = core.target;
    start_session();
    return 0;
}

static int read_feed_version(char *version, size_t size)
{
    char path[TEXT * 2];
    snprintf(path, sizeof path, "%s" SEP "version.txt", core.feed);
    FILE *file = fopen(path, "r");
    if (!file) return fail("Cannot read the update feed %s: %s", path, strerror(errno));
    if (!fgets(version, (int)size, file)) version[0] = 0;
    fclose(file);
    trim(version);
    return 0;
}

static int newer(const char *offered, const char *current)
{
    int a[3] = {0}, b[3] = {0};
    sscanf(offered, "%d.%d.%d", &a[0], &a[1], &a[2]);
    sscanf(current, "%d.%d.%d", &b[0], &b[1], &b[2]);
    for (int i = 0; i < 3; i++)
        if (a[i] != b[i]) return a[i] > b[i];
    return 0;
}

static int check_update(void)
{
    char version[64];
    if (!core.feed[0]) return fail("No update feed is configured.");
    if (read_feed_version(version, sizeof version)) return -1;
    if (!newer(version, CORE_VERSION)) {
        snprintf(core.status, TEXT, "PelroVel %s is up to date", CORE_VERSION);
        return 0;
    }
    snprintf(core.update_version, sizeof core.update_version, "%s", version);
    core.update_pending = 1;
    snprintf(core.status, TEXT, "Update %s is ready to install", version);
    emit(1);
    return 0;
}

EXPORT int pv_command(int kind, const char *argument, int flag)
{
    if (!core.open) return fail("The core is not open.");
    switch (kind) {
    case 1: core.host = flag; return 0;
    case 2: return connect_to(argument, flag);
    case 3: end_session("Disconnected"); return 0;
    case 4: return answer_pairing(argument, flag);
    case 5: core.audio = flag; return 0;
    case 6: return check_update();
    case 7: core.automatic = flag; return 0;
    case 8: end_session("Stopped"); core.host = 0; return 0;
    case 10:
        if (!core.session || !core.control) return fail("Send Text needs an active control session.");
        log_line("send-text %s", core.target.name);
        return 0;
    default: return fail("Unknown command %d.", kind);
    }
}

EXPORT int pv_log_getting_started(const char *name)
{
    if (!core.open) return fail("The core is not open.");
    log_line("getting-started %s", name);
    return 0;
}

EXPORT int pv_save(void) { return core.open ? save_settings() : fail("The core is not open."); }

EXPORT int pv_update_pending(void) { return core.update_pending; }

EXPORT void pv_decline_update(void) { core.update_pending = 0; }

EXPORT int pv_close_viewer(void)
{
    end_session("Viewer closed");
    return 0;
}

/* Copies the feed's package into Updates and asks the shell to quit so it can be installed;
 * when that is not possible the shell is told to recover instead. */
EXPORT int pv_prepare(void)
{
    char source[TEXT * 2], folder[TEXT * 2], target[TEXT * 3], buffer[8192];
    size_t count;
    snprintf(source, sizeof source, "%s" SEP "package.bin", core.feed);
    snprintf(folder, sizeof folder, "%s" SEP "Updates", core.profile);
    snprintf(target, sizeof target, "%s" SEP "PelroVel-%s.bin", folder, core.update_version);
    FILE *in = core.update_pending ? fopen(source, "rb") : NULL;
    FILE *out = in && !make_dirs(folder) ? fopen(target, "wb") : NULL;
    int copied = out != NULL;
    while (copied && (count = fread(buffer, 1, sizeof buffer, in)) > 0)
        copied = fwrite(buffer, 1, count, out) == count;
    copied = copied && !ferror(in);
    if (out && fclose(out)) copied = 0;
    if (in) fclose(in);
    if (!copied) {
        remove(target);
        snprintf(core.status, TEXT, "The update could not be prepared");
    }
    emit(copied ? 2 : 3);
    return 0;
}

EXPORT int pv_recover(void)
{
    core.update_pending = 0;
    core.update_version[0] = 0;
    return 0;
}

EXPORT int pv_close(void)
{
    if (!core.open) return 0;
    end_session("Closed");
    core.open = 0;
    return save_settings();
}

EXPORT void pv_set_callback(signal_fn signal) { core.signal = signal; }
