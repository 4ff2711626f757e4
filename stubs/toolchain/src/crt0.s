; Stand-in C runtime start for the matisse target, at the target's fixed addresses: reset
; vector at 0, start-up (init) at 0x08, main returns to the exit address 0x1a, and _exit, where
; the program stops, follows at 0x1c.
    .section .vectors,"ax",@progbits
    .global __reset_vector
__reset_vector:
    rjmp _start

    .org 0x08
    .global _start
_start:
    clr r1
    ldi r28, lo8(__stack)
    ldi r29, hi8(__stack)
    out 0x3d, r28
    out 0x3e, r29
    .org 0x16
    call main
    nop
    .global _exit
_exit:
    rjmp _exit
