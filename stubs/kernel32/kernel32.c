/* Stand-in for the two kernel32 calls DeleteAsset makes, which Mono lacks.
 * A named event is a POSIX named semaphore: "/" + the event's name. */
#include <fcntl.h>
#include <semaphore.h>
#include <stdio.h>

void *OpenEvent(unsigned int access, int inherit, const char *name)
{
    char path[256];
    sem_t *sem;
    (void)access;
    (void)inherit;
    snprintf(path, sizeof path, "%s%s", name[0] == '/' ? "" : "/", name);
    sem = sem_open(path, 0);
    return sem == SEM_FAILED ? NULL : sem;
}

int SetEvent(void *handle)
{
    return handle != NULL && sem_post((sem_t *)handle) == 0;
}
