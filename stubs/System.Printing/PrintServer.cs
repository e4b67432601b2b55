// Stand-in for System.Printing's PrintServer: the local CUPS server.
namespace System.Printing
{
    public enum PrintSystemDesiredAccess
    {
        AdministrateServer
    }

    public class PrintServer
    {
        /// <summary>
        /// This stub ignores desiredAccess, whereas System.Printing opens the server with those
        /// rights.
        /// </summary>
        public PrintServer(PrintSystemDesiredAccess desiredAccess)
        {
        }

        public PrintQueue GetPrintQueue(string printQueueName)
        {
            return new PrintQueue(printQueueName);
        }
    }
}
