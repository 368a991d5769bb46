using System;
using System.Threading;
using QuaviZo.booking;

namespace TVTBooking2
{
    static class Program
    {
        /// <summary>TVTBooking2 &lt;data folder&gt; &lt;local folder (settings and logs)&gt;: starts the service and runs until stopped.</summary>
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: TVTBooking2 <data folder> <local folder>");
                return;
            }
            bookingSystem service = new bookingSystem(args[0], args[1], 0, "");
            Console.WriteLine(service.success ? "success" : "error " + service.error);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
