/* Stands in for MSVCR90.dll, the MSVC runtime: new, delete, malloc and free. Every block lies below
 * 2 GiB, as on the 32-bit Windows the library was built for; memmove and strlen come from libc. */
#define _GNU_SOURCE
#include "stubs.h"
#include <pthread.h>
#include <sys/mman.h>
#include <unistd.h>

#define LOW_START 0x10000000u
#define LOW_END 0x80000000u

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uintptr_t hint = LOW_START;

/* Each block is a mapping of its own, its length kept in the 16 bytes before it. */
void *low_alloc(size_t size)
{
	size_t page = sysconf(_SC_PAGESIZE), len = (size + 16 + page - 1) / page * page;
	char *p = MAP_FAILED;
	uintptr_t tried;
	pthread_mutex_lock(&lock);
	for (tried = 0; p == MAP_FAILED && tried < LOW_END; tried += len) {
		if (hint + len > LOW_END)
			hint = LOW_START;
		p = mmap((void *)hint, len, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		hint += len;
		if (p != MAP_FAILED && (uintptr_t)p + len > LOW_END) {
			munmap(p, len);
			p = MAP_FAILED;
		}
	}
	pthread_mutex_unlock(&lock);
	if (p == MAP_FAILED)
		return NULL;
	*(size_t *)p = len;
	return p + 16;
}

void low_free(void *memory)
{
	if (memory)
		munmap((char *)memory - 16, *(size_t *)((char *)memory - 16));
}

void *new(uint32_t size) { return low_alloc(size); }
void delete(void *memory) { low_free(memory); }
void *malloc(size_t size) { return low_alloc(size); }
void free(void *memory) { low_free(memory); }
