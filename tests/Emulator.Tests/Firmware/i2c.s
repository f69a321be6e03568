@ I2C1 master on PB6 (SCL) and PB7 (SDA): writes 0x42 to the device at address 0x50, then reads
@ one byte from it and stores it at 0x20000000.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .text
    .thumb_func
reset:
    ldr r0, =0x40023800     @ RCC
    movs r1, #0x02          @ GPIOBEN
    str r1, [r0, #0x30]     @ AHB1ENR
    ldr r1, =0x00200000     @ I2C1EN
    str r1, [r0, #0x40]     @ APB1ENR
    ldr r0, =0x40020400     @ GPIOB
    ldr r1, =0x0000A000     @ PB6, PB7 alternate function
    str r1, [r0]            @ MODER
    ldr r1, =0x44000000     @ AF4 on PB6 and PB7
    str r1, [r0, #0x20]     @ AFRL
    ldr r0, =0x40005400     @ I2C1
    ldr r1, =0x101          @ PE, START
    str r1, [r0]            @ CR1
1:  ldr r1, [r0, #0x14]     @ SR1
    tst r1, #1              @ SB
    beq 1b
    movs r1, #0xA0          @ address 0x50, write
    str r1, [r0, #0x10]     @ DR
1:  ldr r1, [r0, #0x14]
    tst r1, #2              @ ADDR
    beq 1b
    ldr r1, [r0, #0x18]     @ SR2 clears ADDR
    movs r1, #0x42
    str r1, [r0, #0x10]
1:  ldr r1, [r0, #0x14]
    tst r1, #0x80           @ TXE
    beq 1b
    ldr r1, =0x101          @ PE, repeated START
    str r1, [r0]
1:  ldr r1, [r0, #0x14]
    tst r1, #1
    beq 1b
    movs r1, #0xA1          @ address 0x50, read
    str r1, [r0, #0x10]
1:  ldr r1, [r0, #0x14]
    tst r1, #2
    beq 1b
    ldr r1, [r0, #0x18]     @ SR2: clears ADDR, the byte arrives (no ACK)
    ldr r1, =0x201          @ PE, STOP
    str r1, [r0]
1:  ldr r1, [r0, #0x14]
    tst r1, #0x40           @ RXNE
    beq 1b
    ldr r1, [r0, #0x10]
    ldr r2, =0x20000000
    str r1, [r2]
    b .
