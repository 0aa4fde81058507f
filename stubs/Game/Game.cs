/*
 * Stand-in for the game, which is not part of this project. Built as HunterAcademy.exe, the name
 * UpdateFeed.GameExecutable gives, so that the launcher's play button visibly starts something:
 * it shows a message naming the folder it runs from.
 */
using System;
using System.Windows.Forms;

namespace HunterAcademy.StandIn
{
    static class Game
    {
        [STAThread]
        static void Main()
        {
            MessageBox.Show("猎魔学院（替身）已启动\n" + AppDomain.CurrentDomain.BaseDirectory, "猎魔学院");
        }
    }
}
