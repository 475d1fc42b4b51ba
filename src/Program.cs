/*
 * Starts the Windows service by handing a RenneVex instance to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace RenneVex
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new RenneVex());
        }
    }
}
