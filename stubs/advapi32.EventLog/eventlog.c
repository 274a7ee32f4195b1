/* Stand-in for the Windows event log functions of advapi32.dll (RegisterEventSource, ReportEvent,
 * DeregisterEventSource) that 008's ProviderErrorReporting calls through P/Invoke. Linux has no
 * advapi32; Mono maps the calls here (CyviRel.ExternalConnectorHost.dll.config, <dllmap>), and each
 * reported event is written to standard error as one line: "[event log] SOURCE TYPE 0xID: TEXT". */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *RegisterEventSource(const char *serverName, const char *sourceName)
{
    (void)serverName;
    return strdup(sourceName ? sourceName : "");
}

static const char *EventTypeName(unsigned short type)
{
    switch (type)
    {
    case 1: return "Error";
    case 2: return "Warning";
    case 4: return "Information";
    default: return "Event";
    }
}

int ReportEvent(void *eventLog, unsigned short type, unsigned short category, unsigned int eventId,
                void *userSid, unsigned short numStrings, unsigned int dataSize, const char **strings, void *data)
{
    (void)category; (void)userSid; (void)dataSize; (void)data;
    if (eventLog == NULL)
        return 0;
    fprintf(stderr, "[event log] %s %s 0x%08X:", (const char *)eventLog, EventTypeName(type), eventId);
    for (unsigned short i = 0; i < numStrings; i++)
        fprintf(stderr, " %s", strings[i] ? strings[i] : "");
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}

int DeregisterEventSource(void *eventLog)
{
    free(eventLog);
    return 1;
}
