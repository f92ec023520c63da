/*
 * Stand-in for a smart card token's vendor PKCS#11 DLL (akisp11.dll and the other chipset DLLs).
 * It loads SoftHSM2's module, hands on every PKCS#11 function, and leaves slots whose token is
 * not initialised out of C_GetSlotList: SoftHSM2 always lists one spare uninitialised slot, on
 * which C_OpenSession fails, and no smart card reader shows such a slot.
 * SOFTHSM2_CONF defaults to the token that build.sh makes (set at build time).
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <p11-kit/pkcs11.h>

#ifndef SOFTHSM2_MODULE
#define SOFTHSM2_MODULE "/usr/lib/softhsm/libsofthsm2.so"
#endif

static CK_FUNCTION_LIST functions;
static CK_FUNCTION_LIST_PTR softhsm;

static CK_RV filtered_get_slot_list(CK_BBOOL token_present, CK_SLOT_ID_PTR slot_list, CK_ULONG_PTR count)
{
    CK_ULONG all = 0, kept = 0, i;
    CK_SLOT_ID_PTR slots;
    CK_TOKEN_INFO info;
    CK_RV rv;

    if (count == NULL)
        return CKR_ARGUMENTS_BAD;
    rv = softhsm->C_GetSlotList(token_present, NULL, &all);
    if (rv != CKR_OK)
        return rv;
    slots = calloc(all + 1, sizeof(CK_SLOT_ID));
    if (slots == NULL)
        return CKR_HOST_MEMORY;
    rv = softhsm->C_GetSlotList(token_present, slots, &all);
    for (i = 0; rv == CKR_OK && i < all; i++)
    {
        if (softhsm->C_GetTokenInfo(slots[i], &info) == CKR_OK && (info.flags & CKF_TOKEN_INITIALIZED))
            slots[kept++] = slots[i];
    }
    if (rv == CKR_OK && slot_list != NULL)
    {
        if (*count < kept)
            rv = CKR_BUFFER_TOO_SMALL;
        else
            memcpy(slot_list, slots, kept * sizeof(CK_SLOT_ID));
    }
    if (rv == CKR_OK || rv == CKR_BUFFER_TOO_SMALL)
        *count = kept;
    free(slots);
    return rv;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR function_list)
{
    CK_C_GetFunctionList get_function_list;
    void *module;
    CK_RV rv;

    if (function_list == NULL)
        return CKR_ARGUMENTS_BAD;
    if (softhsm == NULL)
    {
#ifdef SOFTHSM2_DEFAULT_CONF
        setenv("SOFTHSM2_CONF", SOFTHSM2_DEFAULT_CONF, 0);
#endif
        module = dlopen(SOFTHSM2_MODULE, RTLD_NOW | RTLD_LOCAL);
        if (module == NULL)
            return CKR_GENERAL_ERROR;
        get_function_list = (CK_C_GetFunctionList)dlsym(module, "C_GetFunctionList");
        if (get_function_list == NULL)
            return CKR_GENERAL_ERROR;
        rv = get_function_list(&softhsm);
        if (rv != CKR_OK)
            return rv;
        functions = *softhsm;
        functions.C_GetSlotList = filtered_get_slot_list;
    }
    *function_list = &functions;
    return CKR_OK;
}
