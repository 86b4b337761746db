#!/usr/bin/env python3
"""Writes src/Resources/GalleryMotionBlur.ps, the ps_2_0 pixel shader of GalleryMotionBlur.

The shader is the Direct3D 9 bytecode of this HLSL (what fxc /T ps_2_0 would compile it to), put
together here token by token so that it builds without the DirectX SDK:

    sampler2D input : register(s0);
    float2 topLeft : register(c0);      // GalleryMotionBlur.TopLeft ...
    float2 topRight : register(c1);
    float2 bottomLeft : register(c2);
    float2 bottomRight : register(c3);
    float4 main(float2 uv : TEXCOORD) : COLOR
    {
        // The screen motion of this pixel during the exposure, from the four corners' motions.
        float2 motion = lerp(lerp(topLeft, topRight, uv.x), lerp(bottomLeft, bottomRight, uv.x), uv.y);
        float4 sum = 0;
        for (int i = 0; i < 12; i++) sum += tex2D(input, uv + motion * (i / 11.0 - 0.5));
        return sum / 12;
    }

Run: python3 src/Shaders/GalleryMotionBlur.py
"""
import os, struct

TEMP, CONST, TEXTURE, COLOROUT, SAMPLER = 0, 2, 3, 8, 10
MOV, ADD, MAD, MUL, DCL, DEF, TEXLD = 1, 2, 4, 5, 31, 81, 66
SAMPLES = 12

def kind(register_type):
    return ((register_type & 7) << 28) | ((register_type >> 3) << 11)

def dest(register_type, number, mask='xyzw'):
    bits = sum(1 << 'xyzw'.index(c) for c in mask)
    return 0x80000000 | kind(register_type) | (bits << 16) | number

def src(register_type, number, swizzle='xyzw', negate=False):
    swizzle = (swizzle * 4)[:4] if len(swizzle) == 1 else swizzle
    bits = sum('xyzw'.index(c) << (2 * i) for i, c in enumerate(swizzle))
    return 0x80000000 | kind(register_type) | (bits << 16) | ((1 if negate else 0) << 24) | number

tokens = [0xFFFF0200]  # ps_2_0

def op(code, *params):
    tokens.append(code | (len(params) << 24))
    tokens.extend(params)

def floats(*values):
    return [struct.unpack('<I', struct.pack('<f', v))[0] for v in values]

op(DEF, dest(CONST, 4), *floats(1.0 / (SAMPLES - 1), -0.5, 1.0 / SAMPLES, 0.0))
op(DEF, dest(CONST, 5), *floats(0.0, 0.0, 0.0, 0.0))
op(DCL, 0x80000000, dest(TEXTURE, 0, 'xy'))
op(DCL, 0x90000000, dest(SAMPLER, 0))                     # dcl_2d s0
for r in (0, 1, 2):
    op(MOV, dest(TEMP, r), src(CONST, 5))                  # every temporary starts at zero
op(ADD, dest(TEMP, 0, 'xy'), src(CONST, 1), src(CONST, 0, negate=True))
op(MAD, dest(TEMP, 0, 'xy'), src(TEMP, 0), src(TEXTURE, 0, 'x'), src(CONST, 0))   # top edge
op(ADD, dest(TEMP, 1, 'xy'), src(CONST, 3), src(CONST, 2, negate=True))
op(MAD, dest(TEMP, 1, 'xy'), src(TEMP, 1), src(TEXTURE, 0, 'x'), src(CONST, 2))   # bottom edge
op(ADD, dest(TEMP, 1, 'xy'), src(TEMP, 1), src(TEMP, 0, negate=True))
op(MAD, dest(TEMP, 0, 'xy'), src(TEMP, 1), src(TEXTURE, 0, 'y'), src(TEMP, 0))    # motion
op(MAD, dest(TEMP, 1, 'xy'), src(TEMP, 0), src(CONST, 4, 'y'), src(TEXTURE, 0))   # first sample
op(MUL, dest(TEMP, 2, 'xy'), src(TEMP, 0), src(CONST, 4, 'x'))                     # step
op(TEXLD, dest(TEMP, 4), src(TEMP, 1), src(SAMPLER, 0))
for _ in range(SAMPLES - 1):
    op(ADD, dest(TEMP, 1, 'xy'), src(TEMP, 1), src(TEMP, 2))
    op(TEXLD, dest(TEMP, 3), src(TEMP, 1), src(SAMPLER, 0))
    op(ADD, dest(TEMP, 4), src(TEMP, 4), src(TEMP, 3))
op(MUL, dest(TEMP, 4), src(TEMP, 4), src(CONST, 4, 'z'))
op(MOV, dest(COLOROUT, 0), src(TEMP, 4))
tokens.append(0x0000FFFF)

target = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'Resources', 'GalleryMotionBlur.ps')
with open(target, 'wb') as output:
    output.write(struct.pack('<%dI' % len(tokens), *tokens))
print(target, 4 * len(tokens), 'bytes')
