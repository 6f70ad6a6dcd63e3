/* Stand-in for Mathcad's EFI header: what user libraries use. libmcaduser.so serves the calls. */
#ifndef MCADINCL_H
#define MCADINCL_H

typedef void *HINSTANCE;
typedef int BOOL;
typedef long LRESULT;

#define DLL_PROCESS_ATTACH 1
/* An error: the 1-based number of its message, and the argument at fault */
#define MAKELRESULT(message, argument) ((LRESULT)(((argument) & 0xFFFF) << 16 | ((message) & 0xFFFF)))

#define COMPLEX_SCALAR 1
#define COMPLEX_ARRAY 2
#define STRING 8
#define MAX_ARGS 10

typedef struct { double real, imag; } COMPLEXSCALAR;
/* hReal[column][row]; hImag is NULL when every element is real */
typedef struct { unsigned int rows, cols; double **hReal, **hImag; } COMPLEXARRAY;
typedef struct { char *str; } MCSTRING;

typedef LRESULT (*LPCFUNCTION)(void *const, const void *const, ...);

typedef struct {
    char *lpstrName, *lpstrParameters, *lpstrDescription;
    LPCFUNCTION lpfnMyCFunction;
    unsigned long returnType;
    unsigned int nArgs;
    unsigned long argType[MAX_ARGS];
} FUNCTIONINFO;

void *CreateUserFunction(HINSTANCE, FUNCTIONINFO *);
BOOL CreateUserErrorMessageTable(HINSTANCE, unsigned int count, char **messages);
char *MathcadAllocate(unsigned int size);
void MathcadFree(char *address);
BOOL MathcadArrayAllocate(COMPLEXARRAY *, unsigned int rows, unsigned int cols, BOOL allocateReal, BOOL allocateImag);
void MathcadArrayFree(COMPLEXARRAY *);
BOOL isUserInterrupted(void);

#endif
