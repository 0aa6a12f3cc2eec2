/*
 * Returns the local DateTime.Now on each read of Now.
 */
using System;
using App.Interfaces;

namespace App.Services.Common
{
    public class DateTimeService : IDateTimeService
    {
        public DateTime Now => DateTime.Now;
    }
}
