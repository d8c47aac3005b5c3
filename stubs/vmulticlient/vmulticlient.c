/*
 * 代用品 (stand-in): vmulti 仮想 HID ドライバのクライアント ライブラリ vmulticlient。
 * ドライバはデバイスなので、HidClient が呼ぶ関数だけを持ち、受けたレポートを一行の文字列
 * (接点ごとに id, state, x, y) として環境変数 VMULTI_LOG のファイルに追記する
 * (未設定なら標準エラーへ)。
 */
#include <stdio.h>
#include <stdlib.h>

typedef unsigned char BYTE;
typedef unsigned short USHORT;
typedef int BOOL;

#pragma pack(push, 1)
typedef struct
{
    BYTE Status;
    BYTE ContactID;
    USHORT XValue;
    USHORT YValue;
    USHORT Width;
    USHORT Height;
} TOUCH;
#pragma pack(pop)

typedef struct
{
    BOOL connected;
} vmulti_client;

vmulti_client* vmulti_alloc(void)
{
    return calloc(1, sizeof(vmulti_client));
}

void vmulti_free(vmulti_client* vmulti)
{
    free(vmulti);
}

BOOL vmulti_connect(vmulti_client* vmulti)
{
    vmulti->connected = 1;
    return 1;
}

void vmulti_disconnect(vmulti_client* vmulti)
{
    vmulti->connected = 0;
}

BOOL vmulti_update_multitouch(vmulti_client* vmulti, TOUCH* touch, BYTE count)
{
    const char* path = getenv("VMULTI_LOG");
    FILE* out;
    int i;

    if (!vmulti->connected)
        return 0;
    out = (path && *path) ? fopen(path, "a") : stderr;
    if (!out)
        return 0;
    fprintf(out, "multitouch %d", count);
    for (i = 0; i < count; i++)
        fprintf(out, " [id=%d state=%d x=%d y=%d]", touch[i].ContactID, touch[i].Status, touch[i].XValue, touch[i].YValue);
    fputc('\n', out);
    if (out == stderr)
        fflush(out);
    else
        fclose(out);
    return 1;
}
