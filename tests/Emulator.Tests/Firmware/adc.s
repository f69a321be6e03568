@ Converts ADC1 channel 1 (PA1, analog) once by software start and stores DR at 0x20000000.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .text
    .thumb_func
reset:
    ldr r0, =0x40023800     @ RCC
    movs r1, #0x01          @ GPIOAEN
    str r1, [r0, #0x30]     @ AHB1ENR
    ldr r1, =0x100          @ ADC1EN
    str r1, [r0, #0x44]     @ APB2ENR
    ldr r0, =0x40020000     @ GPIOA
    movs r1, #0x0C          @ PA1 analog
    str r1, [r0]            @ MODER
    ldr r0, =0x40012000     @ ADC1
    movs r1, #1
    str r1, [r0, #0x34]     @ SQR3: channel 1 first
    ldr r1, =0x40000001     @ SWSTART, ADON
    str r1, [r0, #0x08]     @ CR2
1:  ldr r1, [r0]            @ SR
    tst r1, #2              @ EOC
    beq 1b
    ldr r1, [r0, #0x4C]     @ DR
    ldr r2, =0x20000000
    str r1, [r2]
    b .
