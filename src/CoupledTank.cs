/*
 * Simulates two coupled water tanks and serves their levels over TCP on port 20081. Start launches
 * a background listener thread. Each accepted client gets a chat thread that builds the model
 * coefficients, starts ThreadTanques and answers READ and WRITE requests, while the simulation
 * loop advances l1 and l2 from volts every sample_time seconds. Update runs on the main thread and
 * only reads these shared fields to scale the tanks, switch the warning lights and refresh the
 * labels. Clients are served one at a time; when one leaves, the simulation stops and resets every
 * level and the voltage to zero.
 */
using UnityEngine;
using System;
using System.Globalization;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine.UI;

public class CoupledTank : MonoBehaviour
{
    public static string host_name = System.Net.Dns.GetHostName();
    
    /// <summary>
    /// Seconds per simulation step, used both to discretize the model in setupTanques and as the
    /// sleep between steps in ThreadTanques, so 0.1 gives ten steps per second.
    /// </summary>
    public double sample_time = 0.1;
    /// <summary>
    /// In cm/s², matching levels in centimetres; together with L0 it fixes the outflow coefficient
    /// a1 in setupTanques.
    /// </summary>
    public double gravity = 981;
    public double L0 = 15;

    /// <summary>
    /// Levels in cm, written by the simulation thread and read by Update and the chat thread
    /// without locking; the prev_ fields hold the state the next step starts from.
    /// </summary>
    public double l1 = 0;
    public double l2 = 0;
    public double prev_l1 = 0;
    public double prev_l2 = 0;
    /// <summary>
    /// Input voltage set by WRITE after clamping to [-4, 4]; both models multiply it by 3 before
    /// applying h or B.
    /// </summary>
    public double volts = 0;
    /// <summary>
    /// Filled by setupTanques (g, h) and setupTanquesMod (A, B); the [0,1] entries are zero and
    /// never read.
    /// </summary>
    public double[,] g = new double[2, 2];
    public double[] h = new double[2];
    public double[,] A = new double[2, 2];
    public double[] B = new double[2];

    public string status_conn = "Esperando...";
    private IPAddress[] ip_address = Dns.GetHostAddresses(host_name);

    public bool run = false;
    /// <summary>
    /// True selects the A/B coefficients in ThreadTanques, false selects g/h; copied from the
    /// toggle every frame.
    /// </summary>
    public bool mode = false;
    /// <summary>
    /// True while a tank shows its normal look, so Update recolors lights and labels only on the
    /// frame a level crosses 31.1, not every frame.
    /// </summary>
    public bool control_light1 = true;
    public bool control_light2 = true;

    public GameObject tank1;
    public GameObject tank2;
    public GameObject water1to2;
    public Toggle toggleRNA;
    public Light light_l1;
    public Light light_l2;
    public Text label_l1;
    public Text label_l2;
    public Text tanque_1;
    public Text tanque_2;
    public Text status;
    public Text tensao;
    public Text ip;

    private Thread sockets;
    private TcpListener server_listener;

    void Start()
    {
        tank1.transform.localScale = new Vector3(1.4f, 0, 1.4f);
        tank2.transform.localScale = new Vector3(1.4f, 0, 1.4f);
        water1to2.transform.localScale = new Vector3(water1to2.transform.localScale.x, 0, water1to2.transform.localScale.z);

        // Default mode is Mathematic Model.
        toggleRNA.isOn = false;

        // Default color of the lights is white.
        light_l1.color = new Color(255, 255, 255);
        light_l1.intensity = 0.015f;
        light_l2.color = new Color(255, 255, 255);
        light_l2.intensity = 0.015f;

        // Update the values of label in GUI.
        status.text = status_conn;
        ip.text = "IP: " + ip_address[0].ToString();

        // A background thread keeps AcceptTcpClient from blocking the frame loop and lets the
        // process exit while it waits.
        sockets = new Thread(() => startSockets(this));
        sockets.IsBackground = true;
        sockets.Start();
    }

    // Frees port 20081 when the scene stops; the listener thread then leaves its loop.
    void OnDestroy()
    {
        server_listener?.Stop();
    }

    void Update()
    {
        status.text = status_conn;

        // The connecting stream is shown at y = -3.3 while tank 1 holds water and reset to 0 when
        // it is empty; 0 - 3.3f equals -3.3f exactly, so the first branch runs once per fill.
        if( l1 != 0 && water1to2.transform.localScale.y != -3.3f ){
            water1to2.transform.localScale = new Vector3(water1to2.transform.localScale.x, water1to2.transform.localScale.y - 3.3f, water1to2.transform.localScale.z);
        }
        else if( l1 == 0 ){
            water1to2.transform.localScale = new Vector3(water1to2.transform.localScale.x, 0, water1to2.transform.localScale.z);
        }

        // Levels at or above 31.1 cm are drawn as 31 and flagged red with an asterisk; e.g. with
        // volts = 4 the mathematical model settles near 38 cm, so the display clamps.
        if (l1 >= 31.1)
        {
            setLevelTank1(31);

            if (control_light1) // control the color of the light and its label in GUI. 
            {
                light_l1.color = new Color(255, 0, 0);
                tanque_1.text = "Tanque 1: *";
                tanque_1.fontStyle = FontStyle.Bold;
                tanque_1.color = new Color(255, 0, 0);
                control_light1 = false;
            }
        }
        else
        {
            setLevelTank1(l1);

            if (!control_light1) // control the color of the light and its label in GUI. 
            {
                light_l1.color = new Color(255, 255, 255);
                tanque_1.text = "Tanque 1:";
                tanque_1.fontStyle = FontStyle.Bold;
                tanque_1.color = new Color(255, 255, 255);
                control_light1 = true;
            }
        }

        if( l2 >= 31.1){
            setLevelTank2(31);

            if (control_light2) 
            {
                light_l2.color = new Color(255, 0, 0);
                tanque_2.text = "Tanque 2: *";
                tanque_2.fontStyle = FontStyle.Bold;
                tanque_2.color = new Color(255, 0, 0);
                control_light2 = false;
            }
        }
        else
        {
            setLevelTank2(l2);

            if (!control_light2) 
            {
                light_l2.color = new Color(255, 255, 255);
                tanque_2.text = "Tanque 2:";
                tanque_2.fontStyle = FontStyle.Bold;
                tanque_2.color = new Color(255, 255, 255);
                control_light2 = true;
            }
        } 

        tensao.text = "Tensão: " + Math.Round(volts, 2) + " V";
        mode = toggleRNA.isOn;
        // Holds the main thread 100 ms per frame, so the display refreshes at most about ten times
        // a second.
        Thread.Sleep(100);
    }

    // The unity of measure here is THE centimetre (cm).
    private void setLevelTank1(double level)
    {
        // The y-scale is level/10, so 31 cm becomes 3.1 units.
        double scale_value = level / 10;
        label_l1.text = Math.Round(level, 2) + " cm";
        tank1.transform.localScale = new Vector3(1.4f, (float)scale_value, 1.4f);
    }

    private void setLevelTank2(double level)
    {
        double scale_value = level / 10;
        label_l2.text = Math.Round(level, 2) + " cm";
        tank2.transform.localScale = new Vector3(1.4f, (float)scale_value, 1.4f);
    }

    /// <summary>
    /// Each client is handled in full before the next accept, because startClient joins its chat
    /// thread. Stopping the listener in OnDestroy makes AcceptTcpClient throw, which ends the loop.
    /// </summary>
    private static void startSockets(CoupledTank tanque)
    {
        TcpListener serverListener = new TcpListener(20081);
        // Stored so OnDestroy can stop it from the main thread.
        tanque.server_listener = serverListener;
        TcpClient clientSocket = default(TcpClient);
        int counter = 0;

        serverListener.Start();
        Console.WriteLine(" >> Server Started");

        counter = 0;
        while (true)
        {
            Console.WriteLine(" >> Server is waiting...");
            counter += 1;
            try
            {
                clientSocket = serverListener.AcceptTcpClient();
            }
            catch (Exception)
            {
                break;
            }

            Console.WriteLine(" >> Client No: " + Convert.ToString(counter) + " started!");
            handleClinet client = new handleClinet();
            client.startClient(clientSocket, Convert.ToString(counter), tanque);
        }
    }

    /// <summary>
    /// Loops on the thread started by doChat until run is cleared. Each pass steps a linear
    /// two-state model: tank 1 depends only on itself and the input, tank 2 on both levels.
    /// </summary>
    public void ThreadTanques()
    {
        while (run)
        {
            if( !mode ){
                // calcula a nova saída com base no modelo matemático linear 

                // simulando a dinâmica da conexão dos tanques
                l1 = g[0, 0] * prev_l1 + h[0] * volts * 3;
                // From rest with volts = 1, the first step gives l1 = 3·h[0] ≈ 0.063 cm and l2 =
                // 3·h[1] ≈ 0.0002 cm, so tank 2 lags tank 1.
                l2 = g[1, 0] * prev_l1 + g[1, 1] * prev_l2 + h[1] * volts * 3;

                // atualizando os níveis anteriores dos tanques
                prev_l1 = l1;
                prev_l2 = l2;

                Debug.Log("Modelo matemático!");
                Thread.Sleep((int)(1000 * sample_time));
            } 
            else {
                // calcula a nova saída
                l1 = A[0, 0] * prev_l1 + B[0] * volts * 3;
                l2 = A[1, 0] * prev_l1 + A[1, 1] * prev_l2 + B[1] * volts * 3;

                // atualizando os níveis anteriores dos tanques
                prev_l1 = l1;
                prev_l2 = l2;

                Debug.Log("Rede Neraul estimando valores!");
                Thread.Sleep((int)(1000 * sample_time));
            }
        }

        // Zeroed so the next client starts from empty tanks with no input.
        l1 = 0;
        l2 = 0;
        prev_l1 = 0;
        prev_l2 = 0;
        volts = 0;
    }

    public double Ruido()
    {
        // A fresh draw on each call: Next() / 5.3687091175e+10 lies in [0, 0.04), so the added
        // noise lies in [-0.04, 0).
        System.Random random_a = new System.Random();
        return random_a.Next() / 5.3687091175e+10 - 0.04;
    }

    public void setupTanques()
    {
        // Zero-order-hold discretization of dl1/dt = -a1·l1 + k1·u and dl2/dt = a1·l1 - a1·l2. A
        // is the cross-section of a 4.45 diameter tank, and a1 comes from a 0.48 diameter outlet
        // linearized at level L0.
        double A = (Math.PI * Math.Pow(4.45, 2)) / 4;
        // With the defaults, A ≈ 15.55, a1 ≈ 0.0665 per second and k1 ≈ 0.212, so g[0,0] = g[1,1]
        // ≈ 0.99337 and h[0] ≈ 0.0212.
        double a1 = ((Math.PI * Math.Pow(0.48, 2)) / 4 / A) * Math.Sqrt((gravity) / (2 * L0));

        double Vmax = 3.3;
        double k1 = Vmax / A;

        g[0, 0] = Math.Exp(-1 * a1 * sample_time);
        g[0, 1] = 0;
        // The two equal lags give the a1·T·e^(-a1·T) coupling term, about 0.0066 here.
        g[1, 0] = (a1 * sample_time) * Math.Exp(-1 * a1 * sample_time);
        g[1, 1] = Math.Exp(-1 * a1 * sample_time);

        h[0] = (k1 / a1) * (1 - Math.Exp(-1 * a1 * sample_time));
        h[1] = (k1 / a1) * (1 - Math.Exp(-1 * a1 * sample_time) * (a1 * sample_time + 1));
    }

    public void setupTanquesMod()
    {
        A[0, 0] = 0.99345802;
        A[0, 1] = 0;
        A[1, 0] = 0.00652054;
        A[1, 1] = 0.99345802;

        B[0] = 0.0295461175;
        B[1] = 0.0000968565708;
    }

    public double LimitVoltage(double v)
    {
        // 5 becomes 4, -7 becomes -4, and 2.5 passes unchanged.
        if( v >= 4 ){
            return 4;
        }
        else if( v <= -4){
            return -4;
        }
        else{
            return v;
        }
    }
}

public class handleClinet
{
    TcpClient clientSocket;
    string clNo;

    /// <summary>
    /// Blocks the listener thread until the chat thread ends, which serializes clients; status_conn
    /// shows the connection until then.
    /// </summary>
    public void startClient(TcpClient inClientSocket, string clineNo, CoupledTank tanque)
    {
        this.clientSocket = inClientSocket;
        this.clNo = clineNo;

        tanque.status_conn = "Conectado!";
        Thread ctThread = new Thread(() => doChat(tanque));
        ctThread.IsBackground = true;
        ctThread.Start();
        ctThread.Join();
        tanque.status_conn = "Esperando...";
    }
    private void doChat(CoupledTank tanque)
    {
        int requestCount = 0;
        byte[] bytesFrom = new byte[1024];
        string dataFromClient = null;
        Byte[] sendBytes = null;
        string serverResponse = null;

        requestCount = 0;

        // Coefficients are rebuilt and a fresh simulation thread is started for each client.
        tanque.setupTanques();
        tanque.setupTanquesMod();

        tanque.run = true;
        Thread threadT = new Thread(tanque.ThreadTanques);
        threadT.IsBackground = true;
        threadT.Start();

        // Each read is treated as one whole request, and READ is tested before WRITE. A parse or
        // stream error is logged, and the loop goes on while the socket reports connected.
        while (clientSocket.Connected){
            try{
                requestCount = requestCount + 1;
                NetworkStream networkStream = clientSocket.GetStream();
                int bytesRead = networkStream.Read(bytesFrom, 0, bytesFrom.Length);
                if (bytesRead == 0)
                {
                    break;
                }
                dataFromClient = Encoding.ASCII.GetString(bytesFrom, 0, bytesRead);

                if (dataFromClient.Contains("READ"))
                {
                    // The character at index 5 picks the tank, e.g. "READ 0" gives 0 and "READ 1"
                    // gives 1.
                    int level_index = int.Parse(dataFromClient[5].ToString() + "\0");

                    if (level_index == 0)
                    {
                        // The level is divided by 6.25 and noise is added; e.g. l1 = 25 cm is sent
                        // as a value in [3.96, 4.0).
                        serverResponse = ((tanque.l1/6.25) + tanque.Ruido()).ToString(CultureInfo.InvariantCulture) + "\n";
                        sendBytes = Encoding.ASCII.GetBytes(serverResponse);
                        networkStream.Write(sendBytes, 0, sendBytes.Length);
                        networkStream.Flush();
                        Console.WriteLine(" >> Level 1: " + serverResponse);
                    }
                    else if (level_index == 1)
                    {
                        serverResponse = ((tanque.l2 / 6.25) + tanque.Ruido()).ToString(CultureInfo.InvariantCulture) + "\n";
                        sendBytes = Encoding.ASCII.GetBytes(serverResponse);
                        networkStream.Write(sendBytes, 0, sendBytes.Length);
                        networkStream.Flush();
                        Console.WriteLine(" >> Level 2: " + serverResponse);
                    }
                    else
                    {

                        Console.WriteLine(" >> No answer");
                    }
                }
                else if (dataFromClient.Contains("WRITE"))
                {   
                    // Everything from index 8 is the voltage in invariant culture, e.g. "WRITE 0
                    // 2.5" yields 2.5.
                    double signal_voltage = double.Parse(dataFromClient.Substring(8), CultureInfo.InvariantCulture);
                    
                    tanque.volts = tanque.LimitVoltage(signal_voltage);

                    // ACK is sent even when the value was clamped.
                    serverResponse = "ACK\n";
                    sendBytes = Encoding.ASCII.GetBytes(serverResponse);
                    networkStream.Write(sendBytes, 0, sendBytes.Length);
                    networkStream.Flush();
                    Console.WriteLine(" >> voltage: " + tanque.volts);
                }
                else
                {
                    Console.WriteLine(" >> No answer");
                }
                
            }
            catch (Exception e)
            {
                Console.WriteLine(" >> " + e.ToString());
            }
        }

        // Stopping run makes ThreadTanques leave its loop and reset; Join waits for that reset to
        // finish. Then the client's socket is closed.
        tanque.run = false;
        threadT.Join();
        clientSocket.Close();
    }
}
