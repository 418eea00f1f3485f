/* The command that the tests configure: it stays running for a while, whatever its arguments. */
#include <unistd.h>

int main(void)
{
    sleep(60);
    return 0;
}
