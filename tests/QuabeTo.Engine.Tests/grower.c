/* Test helper: a process the tests start themselves. Each line "N" read from stdin makes it
   allocate and touch N more MiB; it exits when stdin closes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int main(void)
{
    char line[32];
    while (fgets(line, sizeof line, stdin)) {
        size_t bytes = (size_t)atoi(line) << 20;
        char *block = bytes ? malloc(bytes) : NULL;
        if (block)
            memset(block, 1, bytes);
        printf("ok\n");
        fflush(stdout);
    }
    return 0;
}
