/* Sustituto del panel de acceso C3 de ZKTeco con su PullSDK (plcommpro.dll): un dispositivo que
   no se puede tener aquí. Solo la tabla "user", guardada en un archivo de texto con la misma forma
   que devuelve GetDeviceData (cabecera y una línea por usuario, separadas por comas). La ruta del
   archivo sale de la variable de entorno PLCOMMPRO_USUARIOS; por defecto panel_usuarios.txt en la
   carpeta de trabajo. Se compila como libplcommpro.so junto a DraleNor.exe. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CAMPOS 9
#define LARGO 128

static const char *nombres[CAMPOS] = { "UID", "CardNo", "Pin", "Password", "Group", "StartTime", "EndTime", "Name", "SuperAuthorize" };

typedef struct { char campo[CAMPOS][LARGO]; } Usuario;

static const char *ruta(void)
{
    const char *r = getenv("PLCOMMPRO_USUARIOS");
    return r ? r : "panel_usuarios.txt";
}

/* Lee los usuarios del archivo (sin la cabecera); devuelve cuántos hay */
static int leer(Usuario **lista)
{
    char linea[CAMPOS * LARGO];
    int n = 0;
    FILE *f = fopen(ruta(), "r");
    *lista = NULL;
    if (!f)
        return 0;
    for (int i = 0; fgets(linea, sizeof linea, f); i++)
    {
        linea[strcspn(linea, "\r\n")] = 0;
        if (i == 0 || !linea[0])
            continue;
        *lista = realloc(*lista, (n + 1) * sizeof(Usuario));
        memset(&(*lista)[n], 0, sizeof(Usuario));
        char *p = linea;
        for (int c = 0; c < CAMPOS && p; c++)
        {
            char *coma = strchr(p, ',');
            if (coma)
                *coma = 0;
            strncpy((*lista)[n].campo[c], p, LARGO - 1);
            p = coma ? coma + 1 : NULL;
        }
        n++;
    }
    fclose(f);
    return n;
}

/* Escribe la cabecera y luego los usuarios (todos, o el del pin dado); devuelve cuántos escribió */
static int escribir(FILE *f, Usuario *lista, int n, const char *pin)
{
    int cuantos = 0;
    for (int c = 0; c < CAMPOS; c++)
        fprintf(f, "%s%s", nombres[c], c < CAMPOS - 1 ? "," : "\r\n");
    for (int i = 0; i < n; i++)
    {
        if (pin && strcmp(lista[i].campo[2], pin) != 0)
            continue;
        for (int c = 0; c < CAMPOS; c++)
            fprintf(f, "%s%s", lista[i].campo[c], c < CAMPOS - 1 ? "," : "\r\n");
        cuantos++;
    }
    return cuantos;
}

void *Connect(const char *parametros)
{
    static int panel;
    (void)parametros;
    return &panel;
}

int GetDeviceData(void *h, char *buffer, int tam, const char *tabla, const char *campos, const char *filtro, const char *opciones)
{
    (void)campos; (void)opciones;
    if (!h || strcmp(tabla, "user") != 0)
        return -1;
    const char *pin = filtro && strncmp(filtro, "Pin=", 4) == 0 ? filtro + 4 : NULL;
    Usuario *lista;
    char *texto;
    size_t largo;
    FILE *m = open_memstream(&texto, &largo);
    int n = leer(&lista), cuantos = escribir(m, lista, n, pin);
    fclose(m);
    if (largo + 1 > (size_t)tam)
        cuantos = -1;
    else
        memcpy(buffer, texto, largo + 1);
    free(texto);
    free(lista);
    return cuantos;
}

int SetDeviceData(void *h, const char *tabla, const char *datos, const char *opciones)
{
    (void)opciones;
    if (!h || strcmp(tabla, "user") != 0)
        return -1;
    Usuario *lista;
    int n = leer(&lista);
    char *copia = strdup(datos), *resto = copia, *registro;
    /* Un registro por línea: Pin=..\tCardNo=..\tName=..\tStartTime=..\tEndTime=.. */
    while ((registro = strsep(&resto, "\r\n")) != NULL)
    {
        char valores[CAMPOS][LARGO] = { { 0 } };
        int dados[CAMPOS] = { 0 };
        char *par;
        while ((par = strsep(&registro, "\t")) != NULL)
        {
            char *igual = strchr(par, '=');
            if (!igual)
                continue;
            *igual = 0;
            for (int c = 0; c < CAMPOS; c++)
                if (strcmp(par, nombres[c]) == 0)
                {
                    snprintf(valores[c], LARGO, "%s", igual + 1);
                    dados[c] = 1;
                }
        }
        if (!dados[2])
            continue;
        int i = 0;
        while (i < n && strcmp(lista[i].campo[2], valores[2]) != 0)
            i++;
        if (i == n)
        {
            lista = realloc(lista, (n + 1) * sizeof(Usuario));
            memset(&lista[n], 0, sizeof(Usuario));
            snprintf(lista[n].campo[0], LARGO, "%d", n + 1);
            n++;
        }
        for (int c = 0; c < CAMPOS; c++)
            if (dados[c])
                memcpy(lista[i].campo[c], valores[c], LARGO);
    }
    free(copia);

    FILE *f = fopen(ruta(), "w");
    if (!f)
    {
        free(lista);
        return -1;
    }
    escribir(f, lista, n, NULL);
    fclose(f);
    free(lista);
    return 0;
}
