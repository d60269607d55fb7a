/* Stand-in for Windows' sensapi.dll: IsNetworkAlive reports the network as alive (flag 1, a LAN)
   when a network interface other than loopback is up and running. */
#include <errno.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define NETWORK_ALIVE_LAN 0x1

int IsNetworkAlive(int *flags)
{
    struct ifaddrs *list, *item;
    int alive = 0;
    if (getifaddrs(&list) == 0)
    {
        for (item = list; item != NULL; item = item->ifa_next)
        {
            if (item->ifa_addr != NULL && (item->ifa_flags & IFF_UP) && (item->ifa_flags & IFF_RUNNING) && !(item->ifa_flags & IFF_LOOPBACK))
            {
                alive = 1;
                break;
            }
        }
        freeifaddrs(list);
    }
    *flags = alive ? NETWORK_ALIVE_LAN : 0;
    errno = 0;
    return alive;
}
