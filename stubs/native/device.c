/* Stand-in for the printer's device library (UIData's InformationFile8 and 9), which exports
   DriverRemove(device ID). The stand-in machine's devices are the lines of the file
   %SYSTEMROOT%/Devices, one device ID a line; DriverRemove removes that device's line. It
   returns TRUE when the device is gone afterwards (a machine with no record has no devices),
   FALSE when the record cannot be written. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int DriverRemove(const char *DeviceID)
{
    char path[4096], line[1024], kept[65536] = "";
    const char *root = getenv("SYSTEMROOT");
    if (root == NULL)
        return 0;
    snprintf(path, sizeof path, "%s/Devices", root);

    FILE *f = fopen(path, "r");
    if (f == NULL)
        return 1;
    while (fgets(line, sizeof line, f) != NULL)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] != '\0' && strcmp(line, DeviceID) != 0 && strlen(kept) + strlen(line) + 2 < sizeof kept)
        {
            strcat(kept, line);
            strcat(kept, "\n");
        }
    }
    fclose(f);

    f = fopen(path, "w");
    if (f == NULL)
        return 0;
    fputs(kept, f);
    return fclose(f) == 0;
}
