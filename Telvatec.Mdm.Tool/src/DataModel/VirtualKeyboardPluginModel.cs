using System;
using System.Linq;
using System.Text;
using Telvatec.Mdm.Tool.ConfigService;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WPFLocalizeExtension.Extensions;

namespace Telvatec.Mdm.Tool.DataModel
{
    public class VirtualKeyboardPluginModel : OutputModel
    {
        public enum DecimalMarkMode
        {
            LanguageSettings,
            Comma,
            Dot,
            Disabled
        }

        #region private members
        private string _formatString;
        private string _valueFormat;
        private string _serialFormat;
        private DecimalMarkMode _decimalOption;

        [DllImport("User32.dll")]
        public static extern uint SendInput(uint numberOfInputs,
                                            [MarshalAs(UnmanagedType.LPArray, 
                                             SizeConst = 1)] 
                                            INPUT[] input,
                                            int structSize);
        [DllImport("User32.dll")]
        public static extern uint SendInput(uint numberOfInputs,
                                            [MarshalAs(UnmanagedType.LPArray,
                                             SizeConst = 1)]
                                            INPUTx64[] input,
                                            int structSize);

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            int dx;
            int dy;
            uint mouseData;
            uint dwFlags;
            uint time;
            IntPtr dwExtraInfo;
        }

        public struct HARDWAREINPUT
        {
            uint uMsg;
            ushort wParamL;
            ushort wParamH;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct INPUTx64
        {
            [FieldOffset(0)]
            public int type;
            [FieldOffset(8)]
            public MOUSEINPUT mi;
            [FieldOffset(8)]
            public KEYBDINPUT ki;
            [FieldOffset(8)]
            public HARDWAREINPUT hi;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct INPUT
        {
            [FieldOffset(0)]
            public int type;
            [FieldOffset(4)]
            public MOUSEINPUT mi;
            [FieldOffset(4)]
            public KEYBDINPUT ki;
            [FieldOffset(4)]
            public HARDWAREINPUT hi;
        }

        private enum InputType
        {
            INPUT_MOUSE = 0,
            INPUT_KEYBOARD = 1,
            INPUT_HARDWARE = 2
        }

        [Flags]
        private enum KEYEVENTF
        {
            EXTENDEDKEY = 1,
            KEYUP = 2,
            UNICODE = 4,
            SCANCODE = 8
        }

        private enum VK_Keys
        {
            VK_CAPITAL = 20,
            VK_DECIMAL = 110,
            VK_DIVIDE = 111,
            VK_LEFT = 37,
            VK_UP = 38,
            VK_RIGHT = 39,
            VK_DOWN = 40,
            VK_ENTER = 13,
            VK_TAB = 9
        }

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        private int _keyDelay = 10;
        private string[] _blockedProcesses = { "mdmtool", "mstation", "qstudio", "mdmservice" };
        #endregion

        public const string KEYUP = "<UP>";
        public const string KEYDOWN = "<DOWN>";
        public const string KEYLEFT = "<LEFT>";
        public const string KEYRIGHT = "<RIGHT>";
        public const string KEYENTER = "<ENTER>";
        public const string KEYTAB = "<TAB>";
        private bool _showPlus;
        private bool _trimValue;

        public VirtualKeyboardPluginModel(string id, MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient)
        {

            string[] param = GetParameter("valueFormat");
            _valueFormat = param[0];

            param = GetParameter("formatString");
            _formatString = param[0];

            param = GetParameter("serialFormat");
            _serialFormat = param[0];

            param = GetParameter("decimalOption");
            // Parsing ignores case, and an unknown name makes the constructor throw.
            _decimalOption = (DecimalMarkMode)Enum.Parse(typeof(DecimalMarkMode), param[0], true);

            param = GetParameter("showPlus");
            // Only the exact text "True" turns the option on, which matches bool.ToString() as
            // written by the setters.
            _showPlus = param[0].Equals("True");

            param = GetParameter("trimValue");
            _trimValue = param[0].Equals("True");

            OutputName = LocExtension.GetLocalizedValue<string>("MdmTool:Resources:VirtualKeyboard");

            param = GetParameter("keyboardDelay");            
            // A value that is not an integer makes the constructor throw.
            _keyDelay = int.Parse(param[0]);

        }

        public override void UpdatedEventEX(string parameter, string[] value)
        {
            // Only the "writeOut" parameter triggers typing; value[0] holds the formatted text.
            if (parameter == "writeOut")
            {
                string foregroundProcess = GetActiveProcess();
                
                bool sendStr = true;
                // Prefix match without regard to case, so a process name such as "mdmtool" with
                // any suffix also blocks output and the tool never types into its own windows.
                foreach (string blockedProcess in _blockedProcesses)
                {
                    if (foregroundProcess.StartsWith(blockedProcess, StringComparison.OrdinalIgnoreCase))
                    {
                        sendStr = false;
                        break;
                    }
                }
                if (sendStr)
                {
                    SendStringToKeyboard(value[0]);
                }
            }

        }

        public string FormatString
        {
            get { return RelpaceControlCharacters(_formatString); }
            set
            {
                // The format is stored in glyph form, which is the form SendStringToKeyboard
                // recognises.
                _formatString = ReplaceCharactersToControl(value);
                SetOneParameter("FormatString", _formatString);
            }
        }

        public DecimalMarkMode DecimalOption
        {
            get { return _decimalOption; }
            set
            {
                // Unchanged values return early so the config service is not called for no change.
                if (value == _decimalOption)
                {
                    return;
                }
                _decimalOption = value;
                SetOneParameter("decimalOption", _decimalOption.ToString());                
            }
        }

        public bool ShowPlus
        {
            get { return _showPlus; }
            set {
                if (value == _showPlus)
                {
                    return;
                }
                _showPlus = value;
                SetOneParameter("showPlus", value.ToString());
            }
        }

        public bool TrimValue
        {
            get { return _trimValue; }
            set
            {
                if (value == _trimValue)
                {
                    return;
                }
                _trimValue = value;
                SetOneParameter("trimValue", value.ToString());
            }
        }

        public string ValueFormat { get { return _valueFormat; } }
        public string SerialFormat { get { return _serialFormat; } }

        public string TimeFormat { get { return "<T>"; } }
        public string NameFormat { get { return "<N>"; } }
        public string PauseFormat { get { return "<P:100>"; } }

        /// <summary>
        /// Turns the stored format into editable text: real control characters become escape
        /// sequences and the key glyphs become placeholders. ReplaceCharactersToControl is the
        /// reverse, and the two must keep the same pairs.
        /// </summary>
        private string RelpaceControlCharacters(string strToReplace)
        {
            StringBuilder strNew = new StringBuilder(strToReplace);
            strNew.Replace("\r", @"\r");
            strNew.Replace("\n", @"\n");
            strNew.Replace("\t", @"\t");
            strNew.Replace("\f", @"\f");

            strNew.Replace("\u2190", KEYLEFT);
            strNew.Replace("\u2191", KEYUP);
            strNew.Replace("\u2192", KEYRIGHT);
            strNew.Replace("\u2193", KEYDOWN);
            strNew.Replace("\u21b2", KEYENTER);
            strNew.Replace("\u21a6", KEYTAB);
            
            // 9331 + 1 = 0x2474 <F1> 9331 + 19 = 0x2486 <F19>
            for (int i = 1; i <= 19; i++)
            {
                strNew.Replace(((char)(9331 + i)).ToString(), String.Format("<F{0}>", i));
            }

            return strNew.ToString();
        }

        private string ReplaceCharactersToControl(string strToReplace)
        {
            StringBuilder strNew = new StringBuilder(strToReplace);
            strNew.Replace(@"\r", "\r");
            strNew.Replace(@"\n", "\n");
            strNew.Replace(@"\t", "\t");
            strNew.Replace(@"\f", "\f");

            strNew.Replace(KEYLEFT, "\u2190");
            strNew.Replace(KEYUP, "\u2191");
            strNew.Replace(KEYRIGHT, "\u2192");
            strNew.Replace(KEYDOWN, "\u2193");
            strNew.Replace(KEYENTER, "\u21b2");
            strNew.Replace(KEYTAB, "\u21a6");

            // 9331 + 1 = 0x2474 <F1> 9331 + 19 = 0x2486 <F19>
            for (int i = 1; i <= 19; i++)
            {
                strNew.Replace(String.Format("<F{0}>", i), ((char)(9331 + i)).ToString());
            }

            return strNew.ToString();
        }

        private void SendStringToKeyboard(string strDataToSend)
        {
            // Locking serialises concurrent write-outs so the characters of two measurements are
            // not interleaved.
            lock (this)
            {
                foreach (char chrToSend in strDataToSend)
                {
                    bool unicode = true;
                    UInt16 ushtKeyCode = chrToSend;
                    //convert to virtual key codes 
                    switch (chrToSend)
                    {
                        // The arrow glyphs stand for the <TAB>, <ENTER> and arrow placeholders and
                        // are sent as real virtual keys so that navigation in the target program
                        // works.
                        case '↦': ushtKeyCode = (UInt16)VK_Keys.VK_TAB; unicode = false; break;
                        case '↲': ushtKeyCode = (UInt16)VK_Keys.VK_ENTER; unicode = false; break;
                        case '↓': ushtKeyCode = (UInt16)VK_Keys.VK_DOWN; unicode = false; break;
                        case '↑': ushtKeyCode = (UInt16)VK_Keys.VK_UP; unicode = false; break;
                        case '→': ushtKeyCode = (UInt16)VK_Keys.VK_RIGHT; unicode = false; break;
                        case '←': ushtKeyCode = (UInt16)VK_Keys.VK_LEFT; unicode = false; break;
                        //number pad codes
                        case '-': ushtKeyCode = '-'; break;
                        case '+': ushtKeyCode = '+'; break;
                        // A brace is typed as a space.
                        case '{': ushtKeyCode = ' '; break;
                        case '/': ushtKeyCode = (UInt16)VK_Keys.VK_DIVIDE; unicode = false; break;
                        //letters
                        case 'A': ushtKeyCode = 'A'; break;
                        case 'B': ushtKeyCode = 'B'; break;
                        case 'C': ushtKeyCode = 'C'; break;
                        case 'D': ushtKeyCode = 'D'; break;
                        case 'E': ushtKeyCode = 'E'; break;
                        case 'F': ushtKeyCode = 'F'; break;
                        case 'G': ushtKeyCode = 'G'; break;
                        case 'H': ushtKeyCode = 'H'; break;
                        case 'I': ushtKeyCode = 'I'; break;
                        case 'J': ushtKeyCode = 'J'; break;
                        case 'K': ushtKeyCode = 'K'; break;
                        case 'L': ushtKeyCode = 'L'; break;
                        case 'M': ushtKeyCode = 'M'; break;
                        case 'N': ushtKeyCode = 'N'; break;
                        case 'O': ushtKeyCode = 'O'; break;
                        case 'P': ushtKeyCode = 'P'; break;
                        case 'Q': ushtKeyCode = 'Q'; break;
                        case 'R': ushtKeyCode = 'R'; break;
                        case 'S': ushtKeyCode = 'S'; break;
                        case 'T': ushtKeyCode = 'T'; break;
                        case 'U': ushtKeyCode = 'U'; break;
                        case 'V': ushtKeyCode = 'V'; break;
                        case 'W': ushtKeyCode = 'W'; break;
                        case 'X': ushtKeyCode = 'X'; break;
                        case 'Y': ushtKeyCode = 'Y'; break;
                        case 'Z': ushtKeyCode = 'Z'; break;
                        case 'a': ushtKeyCode = 'a'; break;
                        case 'b': ushtKeyCode = 'b'; break;
                        case 'c': ushtKeyCode = 'c'; break;
                        case 'd': ushtKeyCode = 'd'; break;
                        case 'e': ushtKeyCode = 'e'; break;
                        case 'f': ushtKeyCode = 'f'; break;
                        case 'g': ushtKeyCode = 'g'; break;
                        case 'h': ushtKeyCode = 'h'; break;
                        case 'i': ushtKeyCode = 'i'; break;
                        case 'j': ushtKeyCode = 'j'; break;
                        case 'k': ushtKeyCode = 'k'; break;
                        case 'l': ushtKeyCode = 'l'; break;
                        case 'm': ushtKeyCode = 'm'; break;
                        case 'n': ushtKeyCode = 'n'; break;
                        case 'o': ushtKeyCode = 'o'; break;
                        case 'p': ushtKeyCode = 'p'; break;
                        case 'q': ushtKeyCode = 'q'; break;
                        case 'r': ushtKeyCode = 'r'; break;
                        case 's': ushtKeyCode = 's'; break;
                        case 't': ushtKeyCode = 't'; break;
                        case 'u': ushtKeyCode = 'u'; break;
                        case 'v': ushtKeyCode = 'v'; break;
                        case 'w': ushtKeyCode = 'w'; break;
                        case 'x': ushtKeyCode = 'x'; break;
                        case 'y': ushtKeyCode = 'y'; break;
                        case 'z': ushtKeyCode = 'z'; break;
                        //characters from separator pluign - work with software input instead of keyboard
                        case ',': break;
                        case '.': break;
                        //Function F1 - F19 Unicode:0x2474 - 0x2486   
                        default:
                            // Only the characters 0x2474 to 0x2486 produced by the <F1> to <F19>
                            // placeholders are treated as function keys; everything else is typed
                            // as its Unicode character.
                            if ((ushtKeyCode > 0x2473) && (ushtKeyCode < 0x2487))
                            {
                                // Maps the circled-number characters onto function keys: 0x2474
                                // becomes 0x70 (F1) and 0x2486 becomes 0x82 (F19).
                                ushtKeyCode = (UInt16)((ushtKeyCode + 0x0070) - 0x2474);
                                unicode = false;
                            }
                            break;
                    }

                    SendKeyToSystem(ushtKeyCode, unicode);                    
                    // The delay after each key gives slow target programs time to handle the
                    // input; with _keyDelay of 10 a 6-character value takes at least 60 ms.
                    System.Threading.Thread.Sleep(_keyDelay);
                }
            }
        }


        private void SendKeyToSystem(UInt16 usht_KeyCode, bool boolUnicode)
        {
            if (Environment.Is64BitProcess)
            {

                // The 64-bit INPUT layout puts the union at offset 8 because dwExtraInfo is
                // pointer-sized and forces 8-byte alignment; INPUT uses offset 4 for the 32-bit
                // layout. Picking the wrong struct makes SendInput reject the size and type
                // nothing.
                INPUTx64 keyboardInput = new INPUTx64();
                keyboardInput.type = (int)InputType.INPUT_KEYBOARD;
                if (!boolUnicode)
                {
                    keyboardInput.ki.wVk = usht_KeyCode;
                    keyboardInput.ki.wScan = (UInt16)MapVirtualKey(usht_KeyCode, 0x00); //scancode 
                    keyboardInput.ki.dwFlags = 0;
                }
                else
                {
                    keyboardInput.ki.wVk = 0;
                    keyboardInput.ki.wScan = usht_KeyCode;
                    keyboardInput.ki.dwFlags = (UInt16)KEYEVENTF.UNICODE;
                }
                keyboardInput.ki.time = 0;
                keyboardInput.ki.dwExtraInfo = IntPtr.Zero;
                INPUTx64[] pressinput = { keyboardInput };

                // SendInput returns zero when the input was blocked, so the release is not sent
                // and the exception leaves the rest of the string untyped.
                if (SendInput(1, pressinput, Marshal.SizeOf(keyboardInput)) == 0)
                    throw new Exception();

                // The key-up event reuses the press event with KEYUP added, so a Unicode press is
                // released as a Unicode key-up and a virtual-key press as a virtual-key key-up.
                keyboardInput.ki.dwFlags |= (UInt16)KEYEVENTF.KEYUP;
                INPUTx64[] releaseinput = { keyboardInput };
                SendInput(1, releaseinput, Marshal.SizeOf(keyboardInput));
            }
            else
            {
                INPUT keyboardInput = new INPUT();
                keyboardInput.type = (int)InputType.INPUT_KEYBOARD;
                if (!boolUnicode)
                {
                    keyboardInput.ki.wVk = usht_KeyCode;
                    keyboardInput.ki.wScan = (UInt16)MapVirtualKey(usht_KeyCode, 0x00); //scancode 
                    keyboardInput.ki.dwFlags = 0;
                }
                else
                {
                    keyboardInput.ki.wVk = 0;
                    keyboardInput.ki.wScan = usht_KeyCode;
                    keyboardInput.ki.dwFlags = (UInt16)KEYEVENTF.UNICODE;
                }
                keyboardInput.ki.time = 0;
                keyboardInput.ki.dwExtraInfo = IntPtr.Zero;
                INPUT[] pressinput = { keyboardInput };

                SendInput(1, pressinput, Marshal.SizeOf(keyboardInput));
                if (!boolUnicode)
                {
                    keyboardInput.ki.dwFlags = (UInt16)KEYEVENTF.KEYUP;
                    INPUT[] releaseinput = { keyboardInput };
                    SendInput(1, releaseinput, Marshal.SizeOf(keyboardInput));
                }
                else
                {
                    keyboardInput.ki.dwFlags = (UInt16)KEYEVENTF.UNICODE | (UInt16)KEYEVENTF.KEYUP;
                    INPUT[] releaseinput = { keyboardInput };
                    SendInput(1, releaseinput, Marshal.SizeOf(keyboardInput));
                }
            }
        }

        private string GetActiveWindowTitle()
        {
            StringBuilder sb = new StringBuilder(256);
            // Titles longer than 255 characters are cut off; an empty title or a missing window
            // returns null.
            if (GetWindowText(GetForegroundWindow(), sb, 256) > 0)
            {
                return sb.ToString();
            }
            return null;
        }
        private int GetWindowProcessID(IntPtr hwnd)
        {
            int pid;
            GetWindowThreadProcessId(hwnd, out pid);
            return pid;
        }
        private string GetActiveProcess()
        {
            IntPtr hwnd = GetForegroundWindow();
            // Throws if the foreground window's process has exited between the two calls.
            return Process.GetProcessById(GetWindowProcessID(hwnd)).ProcessName;
        }
    }
}
