using System;

namespace TVTBooking2
{
    static class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
