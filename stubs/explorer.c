/* Stand-in for the user's shell: the host waits for a process named "explorer" before it starts
 * its command server. This one only waits until it is killed. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
