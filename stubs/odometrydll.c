/*
 * Stand-in for the visual-odometry library odometrydll (libodometrydll.so, found by Mono for
 * DllImport "odometrydll") and its camera, which these machines lack. It replays a track: the
 * file named by the environment variable ODOMETRY_STUB_TRACK holds one position a line, "x y z".
 * Each read moves the camera on to the next position of the track; it stays on the last one.
 */
#include <stdio.h>
#include <stdlib.h>

static double (*track)[3];
static int length;
static int current = -1;        /* before the first position until the first read */

void InitVO(int type, int *result)
{
    const char *path = getenv("ODOMETRY_STUB_TRACK");
    FILE *f = path ? fopen(path, "r") : NULL;
    double x, y, z;
    (void)type;
    free(track);
    track = NULL;
    length = 0;
    current = -1;
    if (!f)
    {
        *result = -1;
        return;
    }
    while (fscanf(f, "%lf %lf %lf", &x, &y, &z) == 3)
    {
        track = realloc(track, sizeof *track * (length + 1));
        track[length][0] = x;
        track[length][1] = y;
        track[length][2] = z;
        length++;
    }
    fclose(f);
    *result = length > 0 ? 0 : -1;
}

/* Moves the camera on; returns 0 when there is no track to move along. */
static int move_on(void)
{
    if (length == 0)
        return 0;
    if (current < length - 1)
        current++;
    return 1;
}

void ReadXYZ(double *x, double *y, double *z)
{
    *x = *y = *z = 0;
    if (!move_on())
        return;
    *x = track[current][0];
    *y = track[current][1];
    *z = track[current][2];
}

void ReadXYZIncre(double *x, double *y, double *z)
{
    int previous = current;
    *x = *y = *z = 0;
    if (!move_on() || previous < 0)
        return;
    *x = track[current][0] - track[previous][0];
    *y = track[current][1] - track[previous][1];
    *z = track[current][2] - track[previous][2];
}

void ReleaseVO(void)
{
    free(track);
    track = NULL;
    length = 0;
    current = -1;
}
