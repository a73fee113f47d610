/*
 * Reports the free bytes on a drive, returning long.MaxValue when the drive isn't ready or can't
 * be queried, so an unknown amount reads as unlimited.
 */
using System;

public class DiskSpaceUtils
{
    public static long GetFreeSpace(string driveName)
    {
        try
        {
            System.IO.DriveInfo drive = new System.IO.DriveInfo(driveName);
            if (drive.IsReady)
            {
                return drive.TotalFreeSpace;
            }

            return long.MaxValue;
        }
        catch (Exception)
        {
        }

        return long.MaxValue;
    }
}
