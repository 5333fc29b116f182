/* Stands in for KERNEL32.dll: the mutex calls, a recursive mutex owned by the thread that waited on
 * it as a Windows mutex is, and the thread's last error. */
#include "stubs.h"
#include <pthread.h>

static __thread uint32_t last_error;

uint32_t GetLastError(void) { return last_error; }
void SetLastError(uint32_t error) { last_error = error; }

void *CreateMutexA(void *attributes, int initialOwner, const char *name)
{
	pthread_mutexattr_t recursive;
	pthread_mutex_t *mutex = low_alloc(sizeof *mutex);
	pthread_mutexattr_init(&recursive);
	pthread_mutexattr_settype(&recursive, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(mutex, &recursive);
	return mutex;
}

/* Only INFINITE waits are made. */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
	return pthread_mutex_lock(handle) ? 0xFFFFFFFF : 0;
}

int ReleaseMutex(void *mutex) { return !pthread_mutex_unlock(mutex); }

int CloseHandle(void *handle)
{
	pthread_mutex_destroy(handle);
	low_free(handle);
	return 1;
}
