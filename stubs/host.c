/* Stand-in for the programs that the launchers start and this project doesn't hold: the Electron
 * host (app/node_modules/electron/dist/electron.exe) and the Luanti engine (engine/bin/luanti.exe).
 * It writes one line, with its own path, its arguments, its working folder and the OBBETOR_ and
 * ZENVIZO_ variables that it got, to the file that --log-file= names, or to standard output; then
 * it stays running until it is ended, as an open window would. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

extern char **environ;

int main(int argc, char **argv)
{
    char exe[PATH_MAX] = "", cwd[PATH_MAX] = "";
    FILE *out = stdout;
    if (readlink("/proc/self/exe", exe, sizeof exe - 1) < 0) exe[0] = 0;
    if (!getcwd(cwd, sizeof cwd)) cwd[0] = 0;
    for (int i = 1; i < argc; i++)
        if (!strncmp(argv[i], "--log-file=", 11) && !(out = fopen(argv[i] + 11, "a"))) out = stdout;
    fprintf(out, "%s", exe);
    for (int i = 1; i < argc; i++) fprintf(out, " %s", argv[i]);
    fprintf(out, " cwd=%s", cwd);
    for (char **e = environ; *e; e++)
        if (!strncmp(*e, "OBBETOR_", 8) || !strncmp(*e, "ZENVIZO_", 8)) fprintf(out, " %s", *e);
    fprintf(out, "\n");
    fflush(out);
    for (;;) pause();
}
