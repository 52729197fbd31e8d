/* Stand-in for the virtual printer's pre-process step, which this machine lacks: it makes a
   fresh named event, starts the client under Mono with the event's name as its one argument,
   waits until it ends, says whether the conversion goes on or was cancelled (the event set),
   and removes the event. Usage: printer PATH/WindowsApplication1.exe */
#include <fcntl.h>
#include <semaphore.h>
#include <stdio.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char name[64], sem_name[65];
    sem_t *event;
    pid_t pid;
    int set = 0;

    if (argc != 2) {
        fprintf(stderr, "usage: %s PATH/WindowsApplication1.exe\n", argv[0]);
        return 2;
    }
    snprintf(name, sizeof name, "PreProcEvent%d", (int)getpid());
    snprintf(sem_name, sizeof sem_name, "/%s", name);
    sem_unlink(sem_name);
    event = sem_open(sem_name, O_CREAT | O_EXCL, 0600, 0);
    if (event == SEM_FAILED) {
        perror("printer: sem_open");
        return 1;
    }
    if ((pid = fork()) == 0) {
        execlp("mono", "mono", argv[1], name, (char *)NULL);
        perror("printer: mono");
        _exit(127);
    }
    waitpid(pid, NULL, 0);
    sem_getvalue(event, &set);
    printf("printer: event %s %s\n", name, set > 0 ? "set: the conversion is cancelled"
                                                 : "left alone: the conversion goes on");
    sem_close(event);
    sem_unlink(sem_name);
    return 0;
}
