/* Stand-in for three calls Photino.Native 4.0.22 takes from glibc 2.38 and libstdc++ of GCC 13
 * (GLIBC_2.38, GLIBCXX_3.4.31), which Debian 12 (glibc 2.36, GCC 12) lacks. patch.sh builds this
 * beside Photino.Native.so and points the .so at it.
 * __isoc23_strtoll/strtoull: C23 only adds 0b/0B binary prefixes for base 0 and 2; the plain
 * calls lack those, which the window's callers never pass. */
#include <stdlib.h>
#include <string.h>

long long __isoc23_strtoll(const char *s, char **end, int base) { return strtoll(s, end, base); }

unsigned long long __isoc23_strtoull(const char *s, char **end, int base) { return strtoull(s, end, base); }

/* std::__cxx11::basic_string<char>::_M_replace_cold(char *p, size_t len1, const char *s,
 * size_t len2, size_t tail): replace len1 chars at p by len2 chars from s in place, where s
 * lies inside the same string; tail chars follow the replaced part. The caller sets the length. */
void _ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEE15_M_replace_coldEPcmPKcmm(
    void *self, char *p, size_t len1, const char *s, size_t len2, size_t tail)
{
    (void)self;
    if (len2 <= len1) {
        /* Shrinking: the source is read before the tail moves over it. */
        memmove(p, s, len2);
        memmove(p + len2, p + len1, tail);
        return;
    }
    /* Growing: the tail moves first, so source chars from the tail on have moved with it. */
    memmove(p + len2, p + len1, tail);
    size_t stay = s >= p + len1 ? 0 : (size_t)(p + len1 - s) < len2 ? (size_t)(p + len1 - s) : len2;
    memmove(p, s, stay);
    memcpy(p + stay, s + stay + (len2 - len1), len2 - stay);
}
