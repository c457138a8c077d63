// Stand-in for the Flash Player ActiveX control, a renderer that this machine lacks.
// No movie plays: once a movie is loaded, each line on standard input is taken as a request
// that the movie sends (an ExternalInterface <invoke> element), raised as FlashCall on the UI
// thread, and the value given to SetReturnValue is written to standard output, one line each.
// CallFunction, the player calling the movie, writes its request to standard output.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
    public delegate void _IShockwaveFlashEvents_FlashCallEventHandler(object sender, _IShockwaveFlashEvents_FlashCallEvent e);

    public class _IShockwaveFlashEvents_FlashCallEvent
    {
        public string request;

        public _IShockwaveFlashEvents_FlashCallEvent(string request)
        {
            this.request = request;
        }
    }

    public class AxShockwaveFlash : Control, ISupportInitialize
    {
        private readonly System.Threading.ManualResetEvent handleReady = new System.Threading.ManualResetEvent(false);
        private System.Threading.Thread reader;
        private string returnValue;

        public event _IShockwaveFlashEvents_FlashCallEventHandler FlashCall;

        public AxHost.State OcxState { get; set; }

        public string Movie { get; private set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void LoadMovie(int layer, string url)
        {
            Movie = url;
            if (reader == null)
            {
                reader = new System.Threading.Thread(ReadRequests);
                reader.IsBackground = true;
                reader.Start();
            }
        }

        public string CallFunction(string request)
        {
            Console.WriteLine(request);
            return "<null/>";
        }

        public void SetReturnValue(string returnValue)
        {
            this.returnValue = returnValue;
        }

        // What the movie does when it calls out: raises FlashCall and gives back the player's answer.
        public string PlayFlashCall(string request)
        {
            returnValue = null;
            if (FlashCall != null)
                FlashCall(this, new _IShockwaveFlashEvents_FlashCallEvent(request));
            return returnValue;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            handleReady.Set();
        }

        private void ReadRequests()
        {
            handleReady.WaitOne();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    Console.WriteLine((string)Invoke(new Func<string, string>(PlayFlashCall), line));
            }
        }
    }
}
