/* The tests' user library: a scalar, an array and a string function, and an error. */
#include <string.h>
#include "mcadincl.h"

static char *errors[] = { "division by zero" };

static LRESULT recip(COMPLEXSCALAR *const result, const COMPLEXSCALAR *const z)
{
    double d = z->real * z->real + z->imag * z->imag;
    if (d == 0)
        return MAKELRESULT(1, 1);
    result->real = z->real / d;
    result->imag = -z->imag / d;
    return 0;
}

static LRESULT transp(COMPLEXARRAY *const result, const COMPLEXARRAY *const m)
{
    MathcadArrayAllocate(result, m->cols, m->rows, 1, m->hImag != NULL);
    for (unsigned int r = 0; r < m->rows; r++)
        for (unsigned int c = 0; c < m->cols; c++)
        {
            result->hReal[r][c] = m->hReal[c][r];
            if (m->hImag)
                result->hImag[r][c] = m->hImag[c][r];
        }
    return 0;
}

static LRESULT concat(MCSTRING *const result, const MCSTRING *const s, const MCSTRING *const t)
{
    result->str = MathcadAllocate(strlen(s->str) + strlen(t->str) + 1);
    strcat(strcpy(result->str, s->str), t->str);
    return 0;
}

static FUNCTIONINFO functions[] = {
    { "recip", "z", "1/z", (LPCFUNCTION)recip, COMPLEX_SCALAR, 1, { COMPLEX_SCALAR } },
    { "transp", "M", "M'", (LPCFUNCTION)transp, COMPLEX_ARRAY, 1, { COMPLEX_ARRAY } },
    { "concat", "s,t", "st", (LPCFUNCTION)concat, STRING, 2, { STRING, STRING } },
};

BOOL DllEntryPoint(HINSTANCE library, unsigned long reason, void *reserved)
{
    if (reason == DLL_PROCESS_ATTACH)
    {
        CreateUserErrorMessageTable(library, 1, errors);
        for (int i = 0; i < 3; i++)
            CreateUserFunction(library, &functions[i]);
    }
    return 1;
}
