/*
 * Names three usage windows: today, the month and all time.
 */
using ExpansorDeTexto.Models;
using System.Windows;

namespace ExpansorDeTexto.Services
{
    public enum UsagePeriod
    {
        Today,
        Month,
        All
    }
}
