/*
 * Stand-in for the Windows console API's SetConsoleCtrlHandler (Kernel32), which
 * 005 Program.Main calls through DllImport("Kernel32"). Built as libKernel32.so beside the
 * console server's exe, where Mono finds it. On SIGINT or SIGTERM the registered handler is
 * called on this library's own thread, with CTRL_C_EVENT for SIGINT and CTRL_CLOSE_EVENT for
 * SIGTERM; when it returns false the signal's default action ends the process, as the default
 * console handler does on Windows.
 */
#include <pthread.h>
#include <semaphore.h>
#include <signal.h>
#include <string.h>

typedef int (*ctrl_handler)(unsigned int ctrl_type);

#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2

static ctrl_handler handler;
static sem_t raised;
static volatile sig_atomic_t last_signal;

static void on_signal(int sig)
{
	last_signal = sig;
	sem_post(&raised);
}

static void *call_handler(void *unused)
{
	(void)unused;
	for (;;) {
		while (sem_wait(&raised) != 0) {
		}
		if (handler == 0 || !handler(last_signal == SIGINT ? CTRL_C_EVENT : CTRL_CLOSE_EVENT)) {
			signal(last_signal, SIG_DFL);
			raise(last_signal);
		}
	}
	return 0;
}

int SetConsoleCtrlHandler(ctrl_handler routine, int add)
{
	static int started;
	struct sigaction action;
	pthread_t thread;

	handler = add ? routine : 0;
	if (started)
		return 1;
	started = 1;
	sem_init(&raised, 0, 0);
	memset(&action, 0, sizeof action);
	action.sa_handler = on_signal;
	sigaction(SIGINT, &action, 0);
	sigaction(SIGTERM, &action, 0);
	if (pthread_create(&thread, 0, call_handler, 0) != 0)
		return 0;
	pthread_detach(thread);
	return 1;
}
