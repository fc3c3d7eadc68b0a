/* Stand-in for kernel32.dll's SetThreadExecutionState under Mono on Linux, where nothing keeps the
   machine awake for a program: it keeps the flags it is given and returns the previous ones, as the
   real call does. App.config maps kernel32.dll onto the libkernel32.so built from this file. */
static unsigned int executionState = 0x80000000u; /* ES_CONTINUOUS */

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = executionState;
    executionState = flags;
    return previous;
}
