/* Stand-in for the main program that the updater stops before an upgrade and starts again after it
   (Form1.mainProcess). Built next to Update.exe as <mainProcess>.exe: it appends its process id to
   main-program.log in its folder when it starts, then waits until it is stopped. */
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char folder[4096], log[4200];
    FILE *f;
    strncpy(folder, argv[0], sizeof folder - 1);
    folder[sizeof folder - 1] = '\0';
    snprintf(log, sizeof log, "%s/main-program.log", dirname(folder));
    f = fopen(log, "a");
    if (f == NULL)
        return 1;
    fprintf(f, "%d\n", (int)getpid());
    fclose(f);
    for (;;)
        pause();
}
