/* Stands in for cfgmgr32.dll on this Linux machine: an empty device tree with no device ids,
 * no device nodes, no properties and no device interfaces. */
#include <stdint.h>

#define CR_SUCCESS 0x00
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_VALUE 0x25

/* Lengths count WCHARs; an empty list is just its terminating NUL. */
uint32_t CM_Get_Device_ID_List_SizeW(uint32_t *length, const uint16_t *filter, uint32_t flags)
{
    *length = 1;
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_ID_ListW(const uint16_t *filter, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    if (length < 1) return CR_BUFFER_SMALL;
    buffer[0] = 0;
    return CR_SUCCESS;
}

uint32_t CM_Locate_DevNodeW(uint32_t *devInst, const uint16_t *deviceId, uint32_t flags)
{
    *devInst = 0;
    return CR_NO_SUCH_DEVNODE;
}

uint32_t CM_Get_DevNode_PropertyW(uint32_t devInst, const void *key, uint32_t *type, uint8_t *buffer, uint32_t *size, uint32_t flags)
{
    return CR_NO_SUCH_VALUE;
}

uint32_t CM_Get_Device_Interface_List_SizeW(uint32_t *length, const void *interfaceClass, const uint16_t *deviceId, uint32_t flags)
{
    *length = 1;
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_Interface_ListW(const void *interfaceClass, const uint16_t *deviceId, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    if (length < 1) return CR_BUFFER_SMALL;
    buffer[0] = 0;
    return CR_SUCCESS;
}
