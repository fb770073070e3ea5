/*
 * Stand-in for Windows' Srclient.dll, built as libSrclient.so beside the host:
 * SRRemoveRestorePoint removes a restore point from the store file that the WMI stand-in keeps
 * (the setting PELRAVEL_RESTORE_STORE; lines that start with the sequence number and a tab).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_DATA 13

int SRRemoveRestorePoint(int index)
{
    const char *store = getenv("PELRAVEL_RESTORE_STORE");
    char tmpdir[4096], path[4096], line[8192], prefix[32];
    int found = 0;
    FILE *in, *out;
    if (!store) {
        snprintf(tmpdir, sizeof(tmpdir), "%s", getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp");
        snprintf(path, sizeof(path), "%s/pelravel-restore-points.txt", tmpdir);
        store = path;
    }
    snprintf(prefix, sizeof(prefix), "%d\t", index);
    in = fopen(store, "r");
    if (!in) return ERROR_INVALID_DATA;
    snprintf(tmpdir, sizeof(tmpdir), "%s.new", store);
    out = fopen(tmpdir, "w");
    if (!out) { fclose(in); return ERROR_INVALID_DATA; }
    while (fgets(line, sizeof(line), in)) {
        if (strncmp(line, prefix, strlen(prefix)) == 0) found = 1;
        else fputs(line, out);
    }
    fclose(in);
    fclose(out);
    if (!found) { remove(tmpdir); return ERROR_INVALID_DATA; }
    return rename(tmpdir, store) == 0 ? ERROR_SUCCESS : ERROR_INVALID_DATA;
}
