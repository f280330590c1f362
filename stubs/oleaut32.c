/* Stand-in for the Windows system library oleaut32.dll: only the BSTR calls that GateApiNET and
 * the GateApiCE stand-in use. A BSTR is a 4-byte byte-length prefix, the UTF-16 text and a 0
 * terminator; the pointer points at the text. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

char16_t *SysAllocString(const char16_t *str)
{
	size_t len = 0;
	uint32_t *block;
	while(str[len])
	{
		len++;
	}
	block = malloc(sizeof(uint32_t) + (len + 1) * sizeof(char16_t));
	if(!block)
	{
		return NULL;
	}
	block[0] = (uint32_t)(len * sizeof(char16_t));
	memcpy(block + 1, str, (len + 1) * sizeof(char16_t));
	return (char16_t *)(block + 1);
}

int SysFreeString(char16_t *bstr)
{
	if(bstr)
	{
		free((uint32_t *)bstr - 1);
	}
	return 0;
}
