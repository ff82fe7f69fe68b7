/*
 * Stand-in, not a real emulator: a 3270 terminal emulator and the host behind it, for the
 * stand-in HLLAPI library (whllapi.c).
 *   emulator -s<script>  opens session 'hllapisessionid' of a start script, named by its host
 *   emulator -z<name>    opens a session with long name <name> under the first free short name
 * The host's screens are the files in $HLLAPI_SCREENS (colon-separated), else one blank
 * unformatted screen: one line per row, '[' an unprotected field's attribute position, ']' a
 * protected one's. An AID key gets the next screen (the last one again at the end) after about
 * 0.2 s. Each change of the session window is printed as a line. The session ends with the
 * program (SIGTERM or SIGINT).
 */
#include <string.h>
#include <sys/stat.h>
#include "hllapi.h"

#define MAX_SCREENS 16

static struct {
    unsigned char ps[PS], attr[PS];
} screens[MAX_SCREENS];
static int screen_count = 1;
static volatile sig_atomic_t stopping;

static void stop(int signal_number)
{
    (void)signal_number;
    stopping = 1;
}

static void load_screens(void)
{
    char *list = getenv("HLLAPI_SCREENS"), line[1024];
    memset(screens[0].ps, ' ', PS);
    if (!list || !*list)
        return;
    list = strdup(list);
    screen_count = 0;
    for (char *file = strtok(list, ":"); file && screen_count < MAX_SCREENS; file = strtok(NULL, ":")) {
        FILE *in = fopen(file, "r");
        if (!in) {
            perror(file);
            exit(1);
        }
        memset(screens[screen_count].ps, ' ', PS);
        for (int row = 0; row < ROWS && fgets(line, sizeof line, in); row++)
            for (int column = 0; column < COLS && line[column] && line[column] != '\n'; column++) {
                int p = row * COLS + column;
                if (line[column] == '[' || line[column] == ']')
                    screens[screen_count].attr[p] = line[column] == '[' ? UNPROTECTED : PROTECTED;
                else
                    screens[screen_count].ps[p] = line[column];
            }
        fclose(in);
        screen_count++;
    }
    free(list);
}

/* Shows screen k, the cursor in the first unprotected field. */
static void show(struct session *s, int k)
{
    memcpy(s->ps, screens[k].ps, PS);
    memcpy(s->attr, screens[k].attr, PS);
    s->cursor = 0;
    for (int p = 0; p < PS; p++)
        if (s->attr[p] == UNPROTECTED) {
            s->cursor = (p + 1) % PS;
            break;
        }
}

static void report(int id, const struct session *now, const struct session *was)
{
    if (strcmp(now->title, was->title))
        printf("window %c title: %s\n", id, now->title);
    if (now->state != was->state || now->z != was->z)
        printf("window %c status: 0x%04x z-order %d\n", id, now->state, now->z);
    if (now->x != was->x || now->y != was->y || now->cx != was->cx || now->cy != was->cy)
        printf("window %c coordinates: x %d y %d width %d height %d\n", id, now->x, now->y, now->cx, now->cy);
    fflush(stdout);
}

int main(int argc, char **argv)
{
    static struct session s, was;
    char path[512], line[256], key[64], value[192];
    int id = 0, fd, k = 0, ticks = 0;

    memset(s.name, ' ', sizeof s.name);
    if (argc == 2 && !strncmp(argv[1], "-z", 2)) {
        memcpy(s.name, argv[1] + 2, strnlen(argv[1] + 2, sizeof s.name));
        for (id = 'A'; id <= 'Z' && (fd = session_open(id, &was)) >= 0; id++)
            session_close(fd, NULL);
    } else if (argc == 2 && !strncmp(argv[1], "-s", 2)) {
        FILE *script = fopen(argv[1] + 2, "r");
        if (!script) {
            perror(argv[1] + 2);
            return 1;
        }
        while (fgets(line, sizeof line, script))
            if (sscanf(line, "%63s %191s", key, value) == 2) {
                if (!strcmp(key, "hllapisessionid"))
                    id = value[0];
                else if (!strcmp(key, "connect"))
                    memcpy(s.name, value, strnlen(value, sizeof s.name));
            }
        fclose(script);
        if ((fd = session_open(id, &was)) >= 0) {
            session_close(fd, NULL);
            id = 0;
        }
    } else {
        fprintf(stderr, "usage: emulator -s<script> | -z<name>\n");
        return 2;
    }
    if (id < 'A' || id > 'Z') {
        fprintf(stderr, "emulator: no session ID free, or the script's is in use\n");
        return 1;
    }

    load_screens();
    s.pid = getpid();
    show(&s, 0);
    snprintf(s.title, sizeof s.title, "Session %c", id);
    s.cx = 640;
    s.cy = 480;
    s.state = 0x0008;
    was = s;
    mkdir(session_dir(), 0777);
    session_path(path, sizeof path, id);
    fd = open(path, O_RDWR | O_CREAT | O_TRUNC, 0666);
    if (fd < 0) {
        perror(path);
        return 1;
    }
    session_close(fd, &s);
    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    printf("session %c open: %.8s\n", id, s.name);
    fflush(stdout);

    while (!stopping) {
        usleep(50000);
        if ((fd = session_open(id, &s)) < 0)
            break;
        if (s.busy && ++ticks == 4) {
            ticks = 0;
            if (k + 1 < screen_count)
                k++;
            show(&s, k);
            s.busy = 0;
            s.locked = 0;
            s.updates++;
        }
        report(id, &s, &was);
        was = s;
        session_close(fd, &s);
    }
    unlink(path);
    return 0;
}
