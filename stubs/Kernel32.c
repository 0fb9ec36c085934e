/* Stand-in for the one Windows Kernel32 call the program makes, SetConsoleCtrlHandler, so that it
 * runs under Mono off Windows. Ctrl+C (SIGINT) reaches the handler as CTRL_C_EVENT (0) and SIGTERM
 * as CTRL_CLOSE_EVENT (2). The signal handler only posts a semaphore: the managed handler is called
 * from ordinary threads of this library. Built as libKernel32.so, which Mono loads for
 * [DllImport("Kernel32")]. */
#include <pthread.h>
#include <semaphore.h>
#include <signal.h>
#include <stdint.h>

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine handler;
static sem_t pending;
static volatile sig_atomic_t event;

static void on_signal(int sig)
{
    event = sig == SIGINT ? 0 : 2;
    sem_post(&pending);
}

/* Runs the handler on a thread of its own that ends with it: Mono waits at exit for the threads
 * that have called into managed code and are still alive. */
static void *call_handler(void *type)
{
    if (handler)
        handler((int)(intptr_t)type);
    return 0;
}

static void *dispatch(void *unused)
{
    pthread_t thread;

    (void)unused;
    for (;;) {
        if (sem_wait(&pending) == 0 && pthread_create(&thread, 0, call_handler, (void *)(intptr_t)event) == 0)
            pthread_detach(thread);
    }
    return 0;
}

int SetConsoleCtrlHandler(HandlerRoutine routine, int add)
{
    static int started;
    struct sigaction action = { .sa_handler = on_signal };
    pthread_t thread;

    handler = add ? routine : 0;
    if (!started) {
        started = 1;
        sem_init(&pending, 0, 0);
        pthread_create(&thread, 0, dispatch, 0);
        pthread_detach(thread);
        sigemptyset(&action.sa_mask);
        sigaction(SIGINT, &action, 0);
        sigaction(SIGTERM, &action, 0);
    }
    return 1;
}
