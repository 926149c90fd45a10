using System;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Does the Unity player's part: builds the scene's objects, calls Start once and Update on every
/// frame, prints the labels about once a second and flips the RNA toggle on each line typed.
/// </summary>
public static class Player
{
    public static CoupledTank BuildScene()
    {
        CoupledTank tanque = new CoupledTank();
        tanque.tank1 = new GameObject();
        tanque.tank2 = new GameObject();
        tanque.water1to2 = new GameObject();
        tanque.toggleRNA = new Toggle();
        tanque.light_l1 = new Light();
        tanque.light_l2 = new Light();
        tanque.label_l1 = new Text();
        tanque.label_l2 = new Text();
        tanque.tanque_1 = new Text { text = "Tanque 1:" };
        tanque.tanque_2 = new Text { text = "Tanque 2:" };
        tanque.status = new Text();
        tanque.tensao = new Text();
        tanque.ip = new Text();
        return tanque;
    }

    // Start and Update are private, so they are called by reflection, as the engine does.
    public static void Call(CoupledTank tanque, string method)
    {
        typeof(CoupledTank).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tanque, null);
    }

    static void Main()
    {
        CoupledTank tanque = BuildScene();
        Call(tanque, "Start");

        // Each line typed stands for a click on the "RNA" toggle.
        Thread clicks = new Thread(() =>
        {
            while (Console.ReadLine() != null)
            {
                tanque.toggleRNA.isOn = !tanque.toggleRNA.isOn;
            }
        });
        clicks.IsBackground = true;
        clicks.Start();

        for (int frame = 1; ; frame++)
        {
            Call(tanque, "Update");
            if (frame % 10 == 0)
            {
                Console.WriteLine(tanque.status.text + " | " + tanque.ip.text + " | " + tanque.tanque_1.text + " " + tanque.label_l1.text + " | " + tanque.tanque_2.text + " " + tanque.label_l2.text + " | " + tanque.tensao.text + " | RNA: " + (tanque.toggleRNA.isOn ? "ligada" : "desligada"));
            }
        }
    }
}
