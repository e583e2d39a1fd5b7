/*
 * Stand-in for SQL Server's Open Data Services library (opends60.dll), which can't be had here.
 * It holds one call of an extended stored procedure in memory, implements the six srv_ functions
 * that Module.cs imports, and adds the few host_ functions that the example host (the stand-in
 * for the server) uses to make a call and read it back.
 */
#include <stdlib.h>
#include <string.h>

#define SUCCEED 1
#define FAIL 0

typedef struct
{
    unsigned char type;
    unsigned int maxLen;
    unsigned int actualLen;
    unsigned char *data;
    int isNull;
    int output;
} PARAM;

typedef struct
{
    int count;
    PARAM *params;
    int msgNumber;
    int msgSeverity;
    char *msgText;
    int doneStatus;
} SRV_PROC;

static unsigned char *copy(const void *data, unsigned int len)
{
    unsigned char *p = malloc(len + 1);

    if (len > 0)
    {
        memcpy(p, data, len);
    }
    p[len] = 0;
    return p;
}

static PARAM *param(SRV_PROC *p, int n)
{
    return (n >= 1 && n <= p->count) ? &p->params[n - 1] : NULL;
}

SRV_PROC *host_newcall(void)
{
    return calloc(1, sizeof(SRV_PROC));
}

void host_addparam(SRV_PROC *p, unsigned char type, unsigned int maxLen, const void *data, unsigned int len, int isNull, int output)
{
    PARAM *added;

    p->params = realloc(p->params, (p->count + 1) * sizeof(PARAM));
    added = &p->params[p->count++];
    added->type = type;
    added->maxLen = maxLen;
    added->actualLen = len;
    added->data = copy(data, len);
    added->isNull = isNull;
    added->output = output;
}

/* The text of the message that the procedure sent, or NULL when it sent none. */
const char *host_message(SRV_PROC *p, int *number, int *severity)
{
    *number = p->msgNumber;
    *severity = p->msgSeverity;
    return p->msgText;
}

int host_donestatus(SRV_PROC *p)
{
    return p->doneStatus;
}

int srv_rpcparams(SRV_PROC *p)
{
    return p->count;
}

int srv_paramstatus(SRV_PROC *p, int n)
{
    PARAM *found = param(p, n);

    return (found != NULL && found->output) ? 0x01 : 0;
}

int srv_paraminfo(SRV_PROC *p, int n, unsigned char *type, unsigned int *maxLen, unsigned int *actualLen, unsigned char *data, int *isNull)
{
    PARAM *found = param(p, n);

    if (found == NULL)
    {
        return FAIL;
    }
    *type = found->type;
    *maxLen = found->maxLen;
    *actualLen = found->actualLen;
    *isNull = found->isNull;
    if (data != NULL)
    {
        memcpy(data, found->data, found->actualLen);
    }
    return SUCCEED;
}

int srv_paramsetoutput(SRV_PROC *p, int n, unsigned char *data, unsigned int len, int isNull)
{
    PARAM *found = param(p, n);

    if (found == NULL || !found->output || len > found->maxLen)
    {
        return FAIL;
    }
    free(found->data);
    found->actualLen = isNull ? 0 : len;
    found->data = copy(data, found->actualLen);
    found->isNull = isNull;
    return SUCCEED;
}

int srv_sendmsg(SRV_PROC *p, int type, int number, unsigned char severity, unsigned char state, char *rpcName, int rpcNameLen, unsigned short line, char *text, int len)
{
    if (len == -1)
    {
        len = (int)strlen(text);
    }
    free(p->msgText);
    p->msgText = (char *)copy(text, (unsigned int)len);
    p->msgNumber = number;
    p->msgSeverity = severity;
    return SUCCEED;
}

int srv_senddone(SRV_PROC *p, unsigned short status, unsigned short info, int count)
{
    p->doneStatus = status;
    return SUCCEED;
}
