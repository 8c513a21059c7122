/* Stand-in for the kernel32 and user32 calls of src/TLF.cs, built only when not on Windows. There is no
   job object and no native window drag here: each call succeeds and does nothing, and TLF's Stop() ends
   the server through its own process handle. */
#include <stdint.h>
intptr_t CreateJobObject(void *attributes, void *name) { return 1; }
int SetInformationJobObject(intptr_t job, int type, void *info, unsigned size) { return 1; }
int AssignProcessToJobObject(intptr_t job, intptr_t process) { return 1; }
int TerminateJobObject(intptr_t job, unsigned code) { return 1; }
int CloseHandle(intptr_t handle) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t window, int message, intptr_t w, intptr_t l) { return 0; }
