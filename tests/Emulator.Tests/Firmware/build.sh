#!/bin/sh
# Rebuilds the test firmware; needs Debian's binutils-arm-none-eabi. The ELF files are committed
# because CI has no ARM toolchain.
cd "$(dirname "$0")"
for s in *.s; do
    arm-none-eabi-as -mcpu=cortex-m4 -mthumb "$s" -o "${s%.s}.o" &&
    arm-none-eabi-ld -T firmware.ld "${s%.s}.o" -o "${s%.s}.elf" &&
    rm "${s%.s}.o"
done
