/* Stand-in for python312.dll of the Windows Python 3.12 runtime that the package bundles: the three
   calls that the launcher makes. Py_Main hands its arguments on to Debian's python3. */
#include <sys/wait.h>
#include <unistd.h>
#include "utf16.h"

static const unsigned short *home, *program;

void Py_SetPythonHome(const unsigned short *value) { home = value; }

void Py_SetProgramName(const unsigned short *value) { program = value; }

int Py_Main(int argc, unsigned short **argv)
{
    char text[argc][4096], *args[argc + 1];
    int status;
    args[0] = "python3";
    args[argc] = NULL;
    for (int i = 1; i < argc; i++) args[i] = utf8(argv[i], text[i], sizeof text[i]);
    pid_t child = fork();
    if (child == 0) { execvp(args[0], args); _exit(127); }
    if (child < 0 || waitpid(child, &status, 0) < 0) return 1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
