; Stand-in C runtime start for the matisse target: sets the stack, clears r1, calls main, stops at _exit.
    .section .vectors,"ax",@progbits
    .global __reset_vector
__reset_vector:
    rjmp _start

    .text
    .global _start
_start:
    clr r1
    ldi r28, lo8(__stack)
    ldi r29, hi8(__stack)
    out 0x3d, r28
    out 0x3e, r29
    call main
    .global _exit
_exit:
    rjmp _exit
