// Sustituto del lector de huellas ZK y de su SDK ZKFinger (libzkfpcsharp.dll): un dispositivo que no
// se puede tener aquí. Solo los miembros que ZKFingerManager llama. Poner un dedo es dejar un archivo
// en una carpeta (variable de entorno ZKFINGER_HUELLAS; por defecto "huellas" en la carpeta de
// trabajo): sus bytes son la plantilla. AcquireFingerprint toma el archivo más antiguo y lo borra.
// Dos plantillas son del mismo dedo si sus bytes son iguales. La base de plantillas vive en memoria.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace libzkfpcsharp
{
    public class zkfp
    {
        public const int ZKFP_ERR_OK = 0;
        public const int ZKFP_ERR_ALREADY_INIT = 1;
        public const int ZKFP_ERR_CAPTURE = -8;
        public const int ZKFP_ERR_INVALID_HANDLE = -7;
        public const int ZKFP_ERR_FAIL = -17;
        public const int ZKFP_ERR_MERGE = -22;
    }

    public static class zkfp2
    {
        private static readonly IntPtr dispositivo = new IntPtr(1);
        private static readonly IntPtr baseDeDatos = new IntPtr(2);
        private static bool iniciado;
        private static bool abierto;
        private static Dictionary<int, byte[]> plantillas;

        public static int Init()
        {
            if (iniciado) return zkfp.ZKFP_ERR_ALREADY_INIT;
            iniciado = true;
            return zkfp.ZKFP_ERR_OK;
        }

        public static int Terminate()
        {
            iniciado = false;
            return zkfp.ZKFP_ERR_OK;
        }

        public static IntPtr OpenDevice(int index)
        {
            // Only index 0 opens in this stub, and only after Init; the real SDK opens any
            // connected device by its index.
            abierto = iniciado && index == 0;
            return abierto ? dispositivo : IntPtr.Zero;
        }

        public static int CloseDevice(IntPtr devHandle)
        {
            if (devHandle != dispositivo || !abierto) return zkfp.ZKFP_ERR_INVALID_HANDLE;
            abierto = false;
            return zkfp.ZKFP_ERR_OK;
        }

        public static IntPtr DBInit()
        {
            if (!iniciado) return IntPtr.Zero;
            plantillas = new Dictionary<int, byte[]>();
            return baseDeDatos;
        }

        public static int DBFree(IntPtr dbHandle)
        {
            if (dbHandle != baseDeDatos || plantillas == null) return zkfp.ZKFP_ERR_INVALID_HANDLE;
            plantillas = null;
            return zkfp.ZKFP_ERR_OK;
        }

        /// <summary>
        /// fpImage is never written in this stub, whereas the real SDK fills it with the captured
        /// fingerprint image.
        /// </summary>
        public static int AcquireFingerprint(IntPtr devHandle, byte[] fpImage, byte[] fpTemplate, ref int size)
        {
            if (devHandle != dispositivo || !abierto) return zkfp.ZKFP_ERR_INVALID_HANDLE;
            string carpeta = Environment.GetEnvironmentVariable("ZKFINGER_HUELLAS") ?? "huellas";
            var archivo = Directory.Exists(carpeta)
                ? new DirectoryInfo(carpeta).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault()
                : null;
            if (archivo == null) return zkfp.ZKFP_ERR_CAPTURE;

            byte[] bytes = File.ReadAllBytes(archivo.FullName);
            archivo.Delete();
            if (bytes.Length > fpTemplate.Length) return zkfp.ZKFP_ERR_CAPTURE;
            Array.Clear(fpTemplate, 0, fpTemplate.Length);
            Array.Copy(bytes, fpTemplate, bytes.Length);
            size = bytes.Length;
            return zkfp.ZKFP_ERR_OK;
        }

        // Una plantilla son sus bytes sin los ceros del final del búfer
        private static byte[] Plantilla(byte[] buffer)
        {
            int largo = buffer.Length;
            while (largo > 0 && buffer[largo - 1] == 0) largo--;
            return buffer.Take(largo).ToArray();
        }

        private static bool MismoDedo(byte[] a, byte[] b) => Plantilla(a).SequenceEqual(Plantilla(b));

        public static int DBIdentify(IntPtr dbHandle, byte[] fpTemplate, ref int fid, ref int score)
        {
            if (dbHandle != baseDeDatos || plantillas == null) return zkfp.ZKFP_ERR_INVALID_HANDLE;
            byte[] buscada = Plantilla(fpTemplate); // Las guardadas ya están recortadas en DBAdd
            foreach (var par in plantillas)
            {
                if (par.Value.SequenceEqual(buscada))
                {
                    fid = par.Key;
                    // The score is always 100 in this stub; the real SDK reports a match score
                    // that varies with the quality of the match.
                    score = 100;
                    return zkfp.ZKFP_ERR_OK;
                }
            }
            return zkfp.ZKFP_ERR_FAIL;
        }

        public static int DBMatch(IntPtr dbHandle, byte[] temp1, byte[] temp2)
        {
            if (dbHandle != baseDeDatos || plantillas == null) return zkfp.ZKFP_ERR_INVALID_HANDLE;
            return MismoDedo(temp1, temp2) ? 100 : 0;
        }

        public static int DBMerge(IntPtr dbHandle, byte[] temp1, byte[] temp2, byte[] temp3, byte[] regTemp, ref int regTempLen)
        {
            if (dbHandle != baseDeDatos || plantillas == null) return zkfp.ZKFP_ERR_INVALID_HANDLE;
            if (!MismoDedo(temp1, temp2) || !MismoDedo(temp1, temp3)) return zkfp.ZKFP_ERR_MERGE;
            byte[] plantilla = Plantilla(temp1);
            Array.Clear(regTemp, 0, regTemp.Length);
            Array.Copy(plantilla, regTemp, plantilla.Length);
            regTempLen = plantilla.Length;
            return zkfp.ZKFP_ERR_OK;
        }

        public static int DBAdd(IntPtr dbHandle, int fid, byte[] regTemp)
        {
            if (dbHandle != baseDeDatos || plantillas == null) return zkfp.ZKFP_ERR_INVALID_HANDLE;
            plantillas[fid] = Plantilla(regTemp);
            return zkfp.ZKFP_ERR_OK;
        }

        public static int DBDel(IntPtr dbHandle, int fid)
        {
            if (dbHandle != baseDeDatos || plantillas == null) return zkfp.ZKFP_ERR_INVALID_HANDLE;
            return plantillas.Remove(fid) ? zkfp.ZKFP_ERR_OK : zkfp.ZKFP_ERR_FAIL;
        }

        public static byte[] Base64ToBlob(string base64) => Convert.FromBase64String(base64);

        public static int Blob2Base64String(byte[] blob, int len, ref string base64)
        {
            base64 = Convert.ToBase64String(blob, 0, len);
            return base64.Length;
        }
    }
}
