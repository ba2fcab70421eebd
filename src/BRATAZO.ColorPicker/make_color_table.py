#!/usr/bin/env python3
"""Generates the resources of BRATAZO.ColorPicker.Resources (python3, stdlib only).

color_table_K_xy_rgb.txt: one line "K;x;y;R;G;B" per 100 K from 1000 K to 10000 K
(ColorValue.MIN_TEMPERATURE..MAX_TEMPERATURE), no header (ColorTable.cs takes every
line with 6 fields as a record and indexes them by (K - 1000) / 100), '.' as decimal point.
x, y: chromaticity of the Planckian (black body) locus after Krystek's rational Chebyshev
approximation in CIE 1960 u, v (M. Krystek, Color Res. Appl. 10 (1985); valid 1000..15000 K,
|du| < 8e-5), converted with x = 3u / (2u - 8v + 4), y = 2v / (2u - 8v + 4).
R, G, B: x, y at Y = 1 -> XYZ -> linear sRGB (IEC 61966-2-1 matrix), negatives clipped
to 0, scaled so the largest component is 1, sRGB gamma, rounded to 0..255.
ctemp_380x20.png: a blank (white) 380 x 20 placeholder image.
"""

import os
import struct
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))


def planck_xy(kelvin):
    t = float(kelvin)
    u = (0.860117757 + 1.54118254e-4 * t + 1.28641212e-7 * t * t) / (1.0 + 8.42420235e-4 * t + 7.08145163e-7 * t * t)
    v = (0.317398726 + 4.22806245e-5 * t + 4.20481691e-8 * t * t) / (1.0 - 2.89741816e-5 * t + 1.61456053e-7 * t * t)
    d = 2.0 * u - 8.0 * v + 4.0
    return 3.0 * u / d, 2.0 * v / d


def srgb(x, y):
    X, Y, Z = x / y, 1.0, (1.0 - x - y) / y
    lin = [3.2406 * X - 1.5372 * Y - 0.4986 * Z,
           -0.9689 * X + 1.8758 * Y + 0.0415 * Z,
           0.0557 * X - 0.2040 * Y + 1.0570 * Z]
    lin = [max(0.0, c) for c in lin]
    top = max(lin)
    out = []
    for c in lin:
        c /= top
        c = 12.92 * c if c <= 0.0031308 else 1.055 * c ** (1 / 2.4) - 0.055
        out.append(int(round(255 * c)))
    return out


def write_png(path, width, height, rgb):
    raw = b"".join(b"\x00" + bytes(rgb) * width for _ in range(height))

    def chunk(tag, data):
        return struct.pack(">I", len(data)) + tag + data + struct.pack(">I", zlib.crc32(tag + data) & 0xFFFFFFFF)

    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n")
        f.write(chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)))
        f.write(chunk(b"IDAT", zlib.compress(raw, 9)))
        f.write(chunk(b"IEND", b""))


def main():
    lines = []
    for k in range(1000, 10001, 100):
        x, y = planck_xy(k)
        r, gr, b = srgb(x, y)
        lines.append("%d;%.4f;%.4f;%d;%d;%d\n" % (k, x, y, r, gr, b))
    with open(os.path.join(HERE, "color_table_K_xy_rgb.txt"), "w", newline="\n") as f:
        f.writelines(lines)
    write_png(os.path.join(HERE, "ctemp_380x20.png"), 380, 20, (255, 255, 255))


if __name__ == "__main__":
    main()
