/* Stand-in for Windows' wininet.dll, built into libwininet.so: InternetGetConnectedState
   answers from this machine's network interfaces. */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *item;
    int connected = 0;

    (void)reserved;
    if (getifaddrs(&list) == 0) {
        for (item = list; item != NULL; item = item->ifa_next) {
            if ((item->ifa_flags & IFF_UP) && !(item->ifa_flags & IFF_LOOPBACK))
                connected = 1;
        }
        freeifaddrs(list);
    }
    if (flags != NULL)
        *flags = connected ? INTERNET_CONNECTION_LAN : 0;
    return connected;
}
