/* libmcaduser.so: the EFI calls that user libraries import. MathcadEFI.СEFIManager hands in, by
   SetManager, what CreateUserFunction and CreateUserErrorMessageTable call. */
#include <stdlib.h>
#include "mcadincl.h"

typedef void *(*CREATE)(HINSTANCE, const char *, unsigned int, LPCFUNCTION, unsigned long, unsigned long *);
typedef BOOL (*TABLE)(HINSTANCE, unsigned int, char **);

static CREATE create;
static TABLE table;

void SetManager(CREATE createFunction, TABLE createTable)
{
    create = createFunction;
    table = createTable;
}

void *CreateUserFunction(HINSTANCE library, FUNCTIONINFO *info)
{
    return create(library, info->lpstrName, info->nArgs, info->lpfnMyCFunction, info->returnType, info->argType);
}

BOOL CreateUserErrorMessageTable(HINSTANCE library, unsigned int count, char **messages)
{
    return table(library, count, messages);
}

char *MathcadAllocate(unsigned int size) { return malloc(size); }

void MathcadFree(char *address) { free(address); }

/* One block: the column pointers, then the columns */
static double **Columns(unsigned int rows, unsigned int cols)
{
    double **columns = calloc(1, cols * sizeof(double *) + rows * cols * sizeof(double));
    for (unsigned int c = 0; c < cols; c++)
        columns[c] = (double *)(columns + cols) + c * rows;
    return columns;
}

BOOL MathcadArrayAllocate(COMPLEXARRAY *array, unsigned int rows, unsigned int cols, BOOL allocateReal, BOOL allocateImag)
{
    array->rows = rows;
    array->cols = cols;
    array->hReal = allocateReal ? Columns(rows, cols) : NULL;
    array->hImag = allocateImag ? Columns(rows, cols) : NULL;
    return 1;
}

void MathcadArrayFree(COMPLEXARRAY *array)
{
    free(array->hReal);
    free(array->hImag);
}

BOOL isUserInterrupted(void) { return 0; }
