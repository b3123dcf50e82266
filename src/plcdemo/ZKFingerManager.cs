/*
 * Runs the fingerprint reader: OpenDevice loads every client's stored template from the web API
 * into the reader's template store, keyed by client id, then starts a background thread that polls
 * for a finger every 200 ms. Under a shared lock, each capture either advances an enrollment
 * started by Enroll or identifies the finger, and the outcome is pushed through WebSocketServer. A
 * finished enrollment is also posted, as Base64, to NotificationService. Initialize must run
 * before OpenDevice, and Terminate stops the thread before it releases the handles the thread
 * uses.
 */
using System;
using System.Threading;
using libzkfpcsharp;
using Newtonsoft.Json;

namespace plcdemo
{
    // Lector de huellas ZK (SDK ZKFinger): registra y reconoce a los clientes por su huella
    public class ZKFingerManager
    {
        private const int REGISTER_FINGER_COUNT = 3; // Pulsaciones del mismo dedo para registrarlo
        private const int TAMANO_PLANTILLA = 2048;

        private IntPtr mDevHandle = IntPtr.Zero;
        private IntPtr mDBHandle = IntPtr.Zero;
        private Thread captureThread;
        private volatile bool bIsTimeToDie;
        private readonly object candado = new object();

        // Estado del registro en curso
        private bool IsRegister;
        private int RegisterCount;
        private int idRegistro;
        private readonly byte[][] RegTmps = new byte[REGISTER_FINGER_COUNT][];
        private readonly byte[] CapTmp = new byte[TAMANO_PLANTILLA];
        private readonly byte[] FPBuffer = new byte[300 * 400]; // Imagen de la huella

        public void Initialize()
        {
            int ret = zkfp2.Init();
            // ALREADY_INIT also counts as success, so calling Initialize a second time is
            // harmless.
            if (ret != zkfp.ZKFP_ERR_OK && ret != zkfp.ZKFP_ERR_ALREADY_INIT)
            {
                Console.WriteLine($"Error al inicializar el lector de huellas: {ret}");
            }
        }

        public void OpenDevice(int index)
        {
            // Without this guard, a second OpenDevice would replace the handle and start a second
            // capture thread.
            if (mDevHandle != IntPtr.Zero)
            {
                Console.WriteLine("El lector de huellas ya está abierto");
                return;
            }

            mDevHandle = zkfp2.OpenDevice(index);
            if (mDevHandle == IntPtr.Zero)
            {
                Console.WriteLine("No se pudo abrir el lector de huellas");
                return;
            }

            mDBHandle = zkfp2.DBInit();
            if (mDBHandle == IntPtr.Zero)
            {
                // The device is closed and its handle reset, so a later OpenDevice can try again
                // and Terminate does not close it twice.
                Console.WriteLine("No se pudo iniciar la base de huellas");
                zkfp2.CloseDevice(mDevHandle);
                mDevHandle = IntPtr.Zero;
                return;
            }

            // Templates are loaded before the capture thread starts, so the first identification
            // already sees them; this call blocks until the API answers.
            CargarHuellasDesdeAPI();

            bIsTimeToDie = false;
            captureThread = new Thread(DoCapture) { IsBackground = true };
            captureThread.Start();
            Console.WriteLine("Lector de huellas abierto");
        }

        // Carga en el lector las huellas de los clientes de la aplicación web
        private void CargarHuellasDesdeAPI()
        {
            try
            {
                // Blocks the caller; any API failure lands in the catch below, and the reader
                // stays open with no templates loaded.
                var clientes = ApiHelper.ObtenerClientesDesdeAPI().GetAwaiter().GetResult();
                foreach (var cliente in clientes)
                {
                    if (string.IsNullOrEmpty(cliente.Fingerprint)) continue;

                    // The client id is the template id, so DBIdentify later returns the client id
                    // directly.
                    int ret = zkfp2.DBAdd(mDBHandle, cliente.Id, zkfp2.Base64ToBlob(cliente.Fingerprint));
                    if (ret != zkfp.ZKFP_ERR_OK)
                    {
                        Console.WriteLine($"Error al cargar la huella del cliente {cliente.Id}: {ret}");
                    }
                }
                // The count includes clients skipped for having no fingerprint and those whose
                // template failed to load.
                Console.WriteLine($"Huellas cargadas desde la API: {clientes.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al obtener las huellas de la API: " + ex.Message);
            }
        }

        public void Terminate()
        {
            bIsTimeToDie = true;
            // Join waits until the loop sees the flag, which can take one capture, its WebSocket
            // sends and the 200 ms sleep; only then are the handles freed, so the thread never
            // uses a closed handle.
            captureThread?.Join();
            captureThread = null;

            if (mDevHandle != IntPtr.Zero)
            {
                zkfp2.CloseDevice(mDevHandle);
                mDevHandle = IntPtr.Zero;
            }
            if (mDBHandle != IntPtr.Zero)
            {
                zkfp2.DBFree(mDBHandle);
                mDBHandle = IntPtr.Zero;
            }
            zkfp2.Terminate();
            IsRegister = false;
            Console.WriteLine("Lector de huellas cerrado");
        }

        /// <summary>
        /// Only arms the state; the capture thread does the work. Calling it again during an
        /// enrollment restarts the count and discards earlier presses.
        /// </summary>
        public void Enroll(int id)
        {
            lock (candado)
            {
                idRegistro = id;
                RegisterCount = 0;
                IsRegister = true;
            }
        }

        public void DeleteClient(int id)
        {
            lock (candado)
            {
                // Taken under the lock so a deletion cannot interleave with an identification or
                // enrollment step.
                int ret = zkfp2.DBDel(mDBHandle, id);
                Console.WriteLine(ret == zkfp.ZKFP_ERR_OK ? $"Huella del cliente {id} eliminada" : $"Error al eliminar la huella del cliente {id}: {ret}");
            }
        }

        private void DoCapture()
        {
            while (!bIsTimeToDie)
            {
                // The size is reset on every pass because AcquireFingerprint overwrites it with
                // the captured template length.
                int cbCapTmp = TAMANO_PLANTILLA;
                int ret = zkfp2.AcquireFingerprint(mDevHandle, FPBuffer, CapTmp, ref cbCapTmp);
                if (ret == zkfp.ZKFP_ERR_OK)
                {
                    // The lock stays held while the WebSocket sends are awaited, so Enroll and
                    // DeleteClient wait for that to finish.
                    lock (candado)
                    {
                        if (IsRegister) ProcesarRegistro(cbCapTmp);
                        else Identificar();
                    }
                }
                Thread.Sleep(200);
            }
        }

        private void ProcesarRegistro(int cbCapTmp)
        {
            int fid = 0, score = 0;

            // Un dedo ya registrado no se registra otra vez
            if (zkfp2.DBIdentify(mDBHandle, CapTmp, ref fid, ref score) == zkfp.ZKFP_ERR_OK)
            {
                Console.WriteLine($"La huella ya está registrada para el cliente {fid}");
                IsRegister = false;
                WebSocketServer.SendConflictCheckInAsync().Wait();
                return;
            }

            // Cada pulsación debe ser del mismo dedo que la anterior
            if (RegisterCount > 0 && zkfp2.DBMatch(mDBHandle, CapTmp, RegTmps[RegisterCount - 1]) <= 0)
            {
                Console.WriteLine("La huella no coincide con la anterior");
                IsRegister = false;
                WebSocketServer.SendFailRegisterAsync().Wait();
                return;
            }

            // Each slot gets its own array because CapTmp is reused by the next capture. Only
            // cbCapTmp bytes are copied, and the rest stays zero.
            RegTmps[RegisterCount] = new byte[TAMANO_PLANTILLA];
            Array.Copy(CapTmp, RegTmps[RegisterCount], cbCapTmp);
            RegisterCount++;
            WebSocketServer.SendRegisterInfoAsync(RegisterCount).Wait();
            // The client is told 1, then 2, then 3; after the first two presses the method
            // returns, and only the third reaches the merge.
            if (RegisterCount < REGISTER_FINGER_COUNT) return;

            // Cleared before the merge, so a merge or add failure also ends the enrollment.
            IsRegister = false;
            byte[] RegTmp = new byte[TAMANO_PLANTILLA];
            int cbRegTmp = 0;
            int ret = zkfp2.DBMerge(mDBHandle, RegTmps[0], RegTmps[1], RegTmps[2], RegTmp, ref cbRegTmp);
            // DBAdd runs only if the merge succeeded, so one failure branch covers both calls.
            if (ret == zkfp.ZKFP_ERR_OK) ret = zkfp2.DBAdd(mDBHandle, idRegistro, RegTmp);
            if (ret != zkfp.ZKFP_ERR_OK)
            {
                Console.WriteLine($"Error al registrar la huella del cliente {idRegistro}: {ret}");
                WebSocketServer.SendFailRegisterAsync().Wait();
                return;
            }

            string huella = "";
            // Only the cbRegTmp bytes the merge produced are encoded. This is the same Base64 form
            // that CargarHuellasDesdeAPI decodes on the next start.
            zkfp2.Blob2Base64String(RegTmp, cbRegTmp, ref huella);
            Console.WriteLine($"Huella registrada para el cliente {idRegistro}");
            WebSocketServer.SuccessRegisterAsync().Wait();
            NotificationService.SendPostRequestAsync(JsonConvert.SerializeObject(new { id = idRegistro, fingerprint = huella })).Wait();
        }

        private void Identificar()
        {
            int fid = 0, score = 0;
            if (zkfp2.DBIdentify(mDBHandle, CapTmp, ref fid, ref score) == zkfp.ZKFP_ERR_OK)
            {
                Console.WriteLine($"Cliente identificado por huella: {fid}");
                WebSocketServer.SendClientIdAsync(fid).Wait();
            }
            else
            {
                Console.WriteLine("Huella no reconocida");
                WebSocketServer.SendFailCheckInAsync().Wait();
            }
        }
    }
}
