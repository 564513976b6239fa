/*
 * fxc_lite: compiles one HLSL pixel shader to Direct3D 9 bytecode (ps_2_0 / ps_3_0).
 * Loads D3DCompiler_47_cor3.dll (the compiler WPF ships) and calls D3DCompile.
 * Built with x86_64-w64-mingw32-gcc and run under wine64 by compile.sh.
 *
 * usage: fxc_lite.exe <compiler.dll> <input.hlsl> <entry> <profile> <output.ps>
 */
#include <windows.h>
#include <stdio.h>
#include <stdlib.h>
#include <d3dcompiler.h>

typedef HRESULT (WINAPI *D3DCompileFn)(LPCVOID, SIZE_T, LPCSTR, const D3D_SHADER_MACRO *,
                                       ID3DInclude *, LPCSTR, LPCSTR, UINT, UINT,
                                       ID3DBlob **, ID3DBlob **);

int main(int argc, char **argv)
{
    if (argc != 6) {
        fprintf(stderr, "usage: %s <compiler.dll> <input.hlsl> <entry> <profile> <output.ps>\n", argv[0]);
        return 2;
    }
    HMODULE dll = LoadLibraryA(argv[1]);
    if (!dll) { fprintf(stderr, "cannot load %s (error %lu)\n", argv[1], GetLastError()); return 1; }
    D3DCompileFn compile = (D3DCompileFn)(void *)GetProcAddress(dll, "D3DCompile");
    if (!compile) { fprintf(stderr, "D3DCompile not found in %s\n", argv[1]); return 1; }

    FILE *in = fopen(argv[2], "rb");
    if (!in) { fprintf(stderr, "cannot read %s\n", argv[2]); return 1; }
    fseek(in, 0, SEEK_END);
    long size = ftell(in);
    fseek(in, 0, SEEK_SET);
    char *src = malloc(size > 0 ? size : 1);
    if (fread(src, 1, size, in) != (size_t)size) { fprintf(stderr, "short read on %s\n", argv[2]); return 1; }
    fclose(in);

    ID3DBlob *code = NULL, *errors = NULL;
    HRESULT hr = compile(src, size, argv[2], NULL, NULL, argv[3], argv[4],
                         D3DCOMPILE_OPTIMIZATION_LEVEL3, 0, &code, &errors);
    if (errors) {
        fwrite(errors->lpVtbl->GetBufferPointer(errors), 1, errors->lpVtbl->GetBufferSize(errors), stderr);
        errors->lpVtbl->Release(errors);
    }
    if (FAILED(hr) || !code) { fprintf(stderr, "D3DCompile failed: 0x%08lx\n", (unsigned long)hr); return 1; }

    FILE *out = fopen(argv[5], "wb");
    if (!out) { fprintf(stderr, "cannot write %s\n", argv[5]); return 1; }
    fwrite(code->lpVtbl->GetBufferPointer(code), 1, code->lpVtbl->GetBufferSize(code), out);
    fclose(out);
    code->lpVtbl->Release(code);
    free(src);
    return 0;
}
