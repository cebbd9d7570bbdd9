using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Trava de instância única do aplicativo: um Mutex nomeado pelo nome e pelo Guid do aplicativo, mantido
    /// até o Dispose. AlreadyExists indica que outra instância já o possui; Process é então o processo dessa
    /// instância (mesmo nome de processo), quando encontrado.
    /// </summary>
    public class ProcessLock : IDisposable
    {
        private Mutex mutex;
        private bool possuiMutex;

        public bool AlreadyExists { get; private set; }

        public Process Process { get; private set; }

        public ProcessLock(string nome, Guid guid)
        {
            bool criado;
            mutex = new Mutex(true, nome + "_" + guid.ToString(), out criado);
            possuiMutex = criado;
            AlreadyExists = !criado;

            if (AlreadyExists)
            {
                Process atual = Process.GetCurrentProcess();
                Process = Process.GetProcessesByName(atual.ProcessName).FirstOrDefault(p => p.Id != atual.Id);
            }
        }

        public void Dispose()
        {
            if (mutex == null)
                return;
            if (possuiMutex)
                mutex.ReleaseMutex();
            mutex.Dispose();
            mutex = null;
        }
    }
}
