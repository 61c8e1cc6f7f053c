/*
 * Stand-in for wsUpgrade.dll, the maker's native client of its update server. Built with gcc
 * into libwsUpgrade.so, which Mono loads for "wsUpgrade.dll". It exports the four functions that
 * UpgradeWasHelpers imports. Strings cross as UTF-16; replies are written into the caller's buffer.
 *
 * The folder named by WSUPGRADE_SERVER stands in for the update server: one folder per product
 * pid holding a file "product" of key=value lines (version, package, force, whatsnew) and the
 * package file it names. Check files and downloads go to $TMPDIR/wsUpgrade/<pid>/.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef void (*progress_cb)(uint32_t progress, void *ctx);

static volatile int stop_requested;

typedef struct { char *s; size_t n, cap; } buf_t;

static void put(buf_t *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->n, s, n);
    b->n += n;
    b->s[b->n] = 0;
}

static void puts_(buf_t *b, const char *s) { put(b, s, strlen(s)); }

/* Appends s as a JSON string literal. */
static void put_json(buf_t *b, const char *s)
{
    char esc[8];
    puts_(b, "\"");
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') { esc[0] = '\\'; esc[1] = c; put(b, esc, 2); }
        else if (c < 0x20) { snprintf(esc, sizeof esc, "\\u%04x", c); puts_(b, esc); }
        else put(b, (const char *)&c, 1);
    }
    puts_(b, "\"");
}

/* Adds "key":"value" with a leading comma unless it is the first member. */
static void member(buf_t *b, const char *key, const char *value, int first)
{
    if (!first) puts_(b, ",");
    put_json(b, key);
    puts_(b, ":");
    put_json(b, value);
}

static char *from_utf16(const uint16_t *w)
{
    buf_t b = {0};
    puts_(&b, "");
    for (; w && *w; w++) {
        uint32_t c = *w;
        char u[4];
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) { u[0] = c; put(&b, u, 1); }
        else if (c < 0x800) { u[0] = 0xC0 | c >> 6; u[1] = 0x80 | (c & 0x3F); put(&b, u, 2); }
        else if (c < 0x10000) { u[0] = 0xE0 | c >> 12; u[1] = 0x80 | (c >> 6 & 0x3F); u[2] = 0x80 | (c & 0x3F); put(&b, u, 3); }
        else { u[0] = 0xF0 | c >> 18; u[1] = 0x80 | (c >> 12 & 0x3F); u[2] = 0x80 | (c >> 6 & 0x3F); u[3] = 0x80 | (c & 0x3F); put(&b, u, 4); }
    }
    return b.s;
}

/* Writes s into the caller's buffer of len UTF-16 units, cut to fit. */
static void to_utf16(const char *s, uint16_t *out, int len)
{
    const unsigned char *p = (const unsigned char *)s;
    int i = 0;
    while (*p && i < len - 2) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            c -= 0x10000;
            out[i++] = 0xD800 + (c >> 10);
            out[i++] = 0xDC00 + (c & 0x3FF);
        } else {
            out[i++] = c;
        }
    }
    if (len > 0) out[i < len ? i : len - 1] = 0;
}

/* Copies the string value of "key" in the flat JSON object json into out; "" when absent. */
static void json_get(const char *json, const char *key, char *out, size_t size)
{
    char pat[64];
    const char *p = json;
    size_t n = 0;
    snprintf(pat, sizeof pat, "\"%s\"", key);
    out[0] = 0;
    while (json && (p = strstr(p, pat))) {
        p += strlen(pat);
        while (*p == ' ') p++;
        if (*p != ':') continue;
        p++;
        while (*p == ' ') p++;
        if (*p != '"') return;
        for (p++; *p && *p != '"' && n + 4 < size; p++) {
            if (*p == '\\') {
                p++;
                if (*p == 'n') out[n++] = '\n';
                else if (*p == 't') out[n++] = '\t';
                else if (*p == 'r') out[n++] = '\r';
                else if (*p == 'u') {
                    unsigned c = (unsigned)strtoul((char[]){p[1], p[2], p[3], p[4], 0}, NULL, 16);
                    p += 4;
                    if (c < 0x80) out[n++] = c;
                    else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
                    else { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
                } else out[n++] = *p;
            } else {
                out[n++] = *p;
            }
        }
        out[n] = 0;
        return;
    }
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    buf_t b = {0};
    char chunk[4096];
    size_t n;
    if (!f) return NULL;
    puts_(&b, "");
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) put(&b, chunk, n);
    fclose(f);
    return b.s;
}

static void mkdirs(const char *path)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++) {
        if (*p == '/') { *p = 0; mkdir(tmp, 0755); *p = '/'; }
    }
    mkdir(tmp, 0755);
}

/* Dotted numbers compared as numbers: <0, 0 or >0 as a is older, equal or newer than b. */
static int compare_versions(const char *a, const char *b)
{
    while (*a || *b) {
        long x = strtol(a, (char **)&a, 10), y = strtol(b, (char **)&b, 10);
        if (x != y) return x < y ? -1 : 1;
        if (*a == '.') a++;
        if (*b == '.') b++;
        if ((*a && (*a < '0' || *a > '9')) || (*b && (*b < '0' || *b > '9'))) break;
    }
    return 0;
}

static const char *server_folder(void)
{
    const char *server = getenv("WSUPGRADE_SERVER");
    struct stat st;
    return server && stat(server, &st) == 0 && S_ISDIR(st.st_mode) ? server : NULL;
}

static void work_folder(char *out, size_t size, const char *pid)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(out, size, "%s/wsUpgrade/%s", tmp && *tmp ? tmp : "/tmp", pid);
}

/* Reads the server's entry for pid; 0 when the server does not know it. */
static int read_product(const char *server, const char *pid, char *version, char *package, char *force, char *whatsnew)
{
    char path[4096], line[4096];
    FILE *f;
    snprintf(path, sizeof path, "%s/%s/product", server, pid);
    if (!(f = fopen(path, "r"))) return 0;
    strcpy(force, "0");
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '='), *value;
        if (!eq) continue;
        *eq = 0;
        value = eq + 1;
        value[strcspn(value, "\r\n")] = 0;
        if (!strcmp(line, "version")) strcpy(version, value);
        else if (!strcmp(line, "package")) snprintf(package, 4096, "%s/%s/%s", server, pid, value);
        else if (!strcmp(line, "force")) strcpy(force, value);
        else if (!strcmp(line, "whatsnew")) strcpy(whatsnew, value);
    }
    fclose(f);
    return 1;
}

/* Answers one request {"pid":..,"version":..} as an {"errcode","errmsg","result"} object. */
static void check_one(const char *server, const char *request, buf_t *out)
{
    char pid[256], asked[256], brand[256], version[256] = "", package[4096] = "", force[16] = "0", whatsnew[4096] = "";
    char work[4096], check[4096], ok_path[4096], size[32] = "";
    struct stat st;
    int newer;
    json_get(request, "pid", pid, sizeof pid);
    json_get(request, "version", asked, sizeof asked);
    json_get(request, "brand", brand, sizeof brand);
    newer = read_product(server, pid, version, package, force, whatsnew) && compare_versions(version, asked) > 0;
    if (newer && stat(package, &st) != 0) {
        puts_(out, "{\"errcode\":\"2\",\"errmsg\":\"package missing on the server\",\"result\":{\"needupgrade\":\"0\",\"path\":\"\"}}");
        return;
    }
    check[0] = 0;
    if (newer) {
        buf_t file = {0};
        FILE *f;
        snprintf(size, sizeof size, "%lld", (long long)st.st_size);
        work_folder(work, sizeof work, pid);
        mkdirs(work);
        snprintf(check, sizeof check, "%s/check.json", work);
        snprintf(ok_path, sizeof ok_path, "%s/%s/%s", work, version, strrchr(package, '/') + 1);
        puts_(&file, "{");
        member(&file, "pid", pid, 1);
        member(&file, "version", version, 0);
        member(&file, "old_version", asked, 0);
        member(&file, "brand", brand, 0);
        member(&file, "full_url", package, 0);
        member(&file, "full_size", size, 0);
        member(&file, "is_force", strcmp(force, "1") ? "0" : "1", 0);
        member(&file, "whats_new_content", whatsnew, 0);
        member(&file, "ok_path", ok_path, 0);
        puts_(&file, "}");
        if (!(f = fopen(check, "w"))) {
            puts_(out, "{\"errcode\":\"3\",\"errmsg\":\"cannot write the check file\",\"result\":{\"needupgrade\":\"0\",\"path\":\"\"}}");
            free(file.s);
            return;
        }
        fputs(file.s, f);
        fclose(f);
        free(file.s);
    }
    puts_(out, "{\"errcode\":\"0\",\"errmsg\":\"\",\"result\":{");
    member(out, "needupgrade", newer ? "1" : "0", 1);
    member(out, "forceupgrade", newer && !strcmp(force, "1") ? "1" : "0", 0);
    member(out, "upgradeversion", newer ? version : "", 0);
    member(out, "packagesize", size, 0);
    member(out, "path", check, 0);
    puts_(out, "}}");
}

static int no_server(uint16_t *ret, int len, int multi)
{
    to_utf16(multi ? "{\"errcode\":\"1\",\"errmsg\":\"WSUPGRADE_SERVER names no folder\",\"result\":{}}"
                   : "{\"errcode\":\"1\",\"errmsg\":\"WSUPGRADE_SERVER names no folder\"}", ret, len);
    return 1;
}

int check_upgrade_c(const uint16_t *param, uint16_t *ret, int len)
{
    const char *server = server_folder();
    char *request;
    buf_t out = {0};
    if (!server) return no_server(ret, len, 0);
    request = from_utf16(param);
    check_one(server, request, &out);
    to_utf16(out.s, ret, len);
    free(out.s);
    free(request);
    return 0;
}

/* The requests come joined with nothing between them: {...}{...}. */
int check_upgrade_multi_c(const uint16_t *param, uint16_t *ret, int len)
{
    const char *server = server_folder();
    char *requests, *p, *start = NULL;
    int depth = 0, in_string = 0, first = 1;
    buf_t out = {0};
    if (!server) return no_server(ret, len, 1);
    requests = from_utf16(param);
    puts_(&out, "{\"errcode\":\"0\",\"errmsg\":\"\",\"result\":{");
    for (p = requests; *p; p++) {
        if (in_string) {
            if (*p == '\\' && p[1]) p++;
            else if (*p == '"') in_string = 0;
        } else if (*p == '"') {
            in_string = 1;
        } else if (*p == '{' && depth++ == 0) {
            start = p;
        } else if (*p == '}' && --depth == 0) {
            char pid[256], saved = p[1];
            p[1] = 0;
            json_get(start, "pid", pid, sizeof pid);
            if (!first) puts_(&out, ",");
            put_json(&out, pid);
            puts_(&out, ":");
            check_one(server, start, &out);
            p[1] = saved;
            first = 0;
        }
    }
    puts_(&out, "}}");
    to_utf16(out.s, ret, len);
    free(out.s);
    free(requests);
    return 0;
}

static int download_error(uint16_t *ret, int len, int code, const char *msg)
{
    buf_t out = {0};
    char code_text[16];
    snprintf(code_text, sizeof code_text, "%d", code);
    puts_(&out, "{");
    member(&out, "errcode", code_text, 1);
    member(&out, "errmsg", msg, 0);
    puts_(&out, "}");
    to_utf16(out.s, ret, len);
    free(out.s);
    return code;
}

/* Copies the package named by the check file at the request's path to its ok_path. */
int download_package_c(const uint16_t *param, uint16_t *ret, int len, progress_cb callback, void *ctx)
{
    char *request, *check, path[4096], source[4096], ok_path[4096], version[256], dir[4096], chunk[65536];
    struct stat st;
    int in, outfd;
    long long done = 0;
    ssize_t n;
    buf_t out = {0};
    stop_requested = 0;
    if (!server_folder()) return no_server(ret, len, 0);
    request = from_utf16(param);
    json_get(request, "path", path, sizeof path);
    free(request);
    if (!(check = read_file(path))) return download_error(ret, len, 4, "no check file");
    json_get(check, "full_url", source, sizeof source);
    json_get(check, "ok_path", ok_path, sizeof ok_path);
    json_get(check, "version", version, sizeof version);
    free(check);
    if ((in = open(source, O_RDONLY)) < 0 || fstat(in, &st) != 0) {
        if (in >= 0) close(in);
        return download_error(ret, len, 5, "package missing on the server");
    }
    snprintf(dir, sizeof dir, "%s", ok_path);
    *strrchr(dir, '/') = 0;
    mkdirs(dir);
    if ((outfd = open(ok_path, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 07777)) < 0) {
        close(in);
        return download_error(ret, len, 6, strerror(errno));
    }
    fchmod(outfd, st.st_mode & 07777);
    if (callback) callback(0, ctx);
    while (!stop_requested && (n = read(in, chunk, sizeof chunk)) > 0) {
        if (write(outfd, chunk, n) != n) break;
        done += n;
        if (callback) callback((uint32_t)(st.st_size ? done * 100 / st.st_size : 100), ctx);
    }
    close(in);
    close(outfd);
    if (stop_requested || done != st.st_size) {
        unlink(ok_path);
        return download_error(ret, len, 7, stop_requested ? "download stopped" : "download failed");
    }
    if (callback) callback(100, ctx);
    puts_(&out, "{\"errcode\":\"0\",\"errmsg\":\"\",\"result\":{");
    member(&out, "version", version, 1);
    member(&out, "downloaded", "1", 0);
    member(&out, "path", ok_path, 0);
    puts_(&out, "}}");
    to_utf16(out.s, ret, len);
    free(out.s);
    return 0;
}

void stop(void)
{
    stop_requested = 1;
}
