/*
 * Holds a bank's Name, Bin and Code; ToString renders it as "Name (Code)" for display.
 */
using System.Windows;
using System.Windows.Controls;
using MelleRix.WordEngine;

namespace MelleRix.UI.Common
{
    public class BankInfo
    {
        public string Name { get; set; }
        public string Bin { get; set; }
        public string Code { get; set; }

        public override string ToString()
        {
            return $"{Name} ({Code})";
        }
    }
}
