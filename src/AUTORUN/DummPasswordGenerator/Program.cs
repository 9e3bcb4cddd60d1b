/*
 * Generates random passwords from settings given either as eight command-line arguments or through
 * console prompts, drawing every character from a cryptographic random source. Main fills four
 * character pools once, each padded by repetition to a common length, and then loops through
 * reading settings, building the passwords into the shared newPassword string, printing them,
 * optionally copying them to the clipboard, and asking whether to repeat, reconfigure or quit. All
 * state lives in static fields that the configuration methods write and the generation and
 * printing methods read, so a configuration step must run before each generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace DummPasswordGenerator
{
    class Program
    {
        /// <summary>
        /// Holds 28 characters, and that count feeds the common pool length computed in
        /// InitializeCharArrays.
        /// </summary>
        private static readonly char[] SPECIAL_CHARS = { '!', '@', '#', '%', '^', '&', '(', ')', '_', '+', '{', '}', ':', '"', '|', '<', '>', '?', '~', '`', '-', '=', ';', '\'', '\\', ',', '.', '/' };

        /// <summary>
        /// After InitializeCharArrays, each pool holds repeated copies of its set and is 1820
        /// entries long.
        /// </summary>
        private static List<char> specialChars = new List<char>();      // SPECIAL_CHARS
        private static List<char> numericChars = new List<char>();      //'0','1','2','3','4','5','6','7','8','9'
        private static List<char> lowerChars = new List<char>();        //'a-z'
        private static List<char> upperChars = new List<char>();        //'A-Z'

        /// <summary>
        /// Both stay -1 until one of the configuration paths replaces them.
        /// </summary>
        private static int length = -1;
        private static int iterations = -1;

        private static bool useSpecChars = false;
        /// <summary>
        /// These defaults are always overwritten by GetConfigurationFromUser or
        /// GetConfigurationFromCommandLine before the first generation.
        /// </summary>
        private static bool useNumbChars = true;
        private static bool useUpperChars = true;
        private static bool useLowerChars = true;

        /// <summary>
        /// Both flags are set only from the command line, so the interactive path leaves them
        /// false.
        /// </summary>
        private static bool terminateAfterGeneration = false;
        private static bool copyToClipboard = false;

        private static String newPassword = "";

        /// <summary>
        /// 1 means repeat with the same settings, 2 means reconfigure and 3 means quit; it stays 0
        /// if the question is never asked.
        /// </summary>
        private static int masterQuestionAnswer = 0;

        /// <summary>
        /// Tries successive multiples of the larger number until one divides by the smaller; for 28
        /// and 10 it tests 28, 56, 84, 112 and 140, and returns 140 at i = 5.
        /// </summary>
        private static int GetLCM(int a, int b)
        {
            int max, min;
            if (a > b)
            {
                max = a;
                min = b;
            }
            else
            {
                max = b;
                min = a;
            }

            for (int i = 1; i <= min; i++)
                if ((max * i) % min == 0)
                    return i * max;
            // With positive inputs the loop always returns by i = min, so this line is reached
            // only when the smaller value is below 1.
            return min * max;
        }

        private static void InitializeCharArrays()
        {
            // 28 and 10 give 140, 140 and 26 give 1820, and 1820 and 26 stay 1820.
            int lcm = GetLCM(GetLCM(GetLCM(SPECIAL_CHARS.Count(), 10), 26), 26);

            char[] numChars = new char[10];
            char[] lowChars = new char[26];
            char[] uppChars = new char[26];

            // Walks ASCII codes 48 to 122, and codes 58 to 64 and 91 to 96 match no branch and are
            // skipped.
            for (int i = 48; i <= 122; i++)
                if (i <= 57)
                    numChars[i - 48] = Convert.ToChar(i);
                else if (i >= 97)
                    lowChars[i - 97] = Convert.ToChar(i);
                else if (i >= 65 && i <= 90)
                    uppChars[i - 65] = Convert.ToChar(i);

            specialChars.Clear();
            numericChars.Clear();
            lowerChars.Clear();
            upperChars.Clear();

            // Each pass appends one full copy to every pool that still has room, so each pool ends
            // at exactly 1820 entries: 65 copies of the specials, 182 of the digits and 70 of each
            // letter set. Every enabled set therefore contributes the same number of entries to
            // the combined list.
            bool inserted = true;
            while (inserted)
            {
                inserted = false;
                if (specialChars.Count + SPECIAL_CHARS.Count() <= lcm)
                {
                    specialChars.AddRange(SPECIAL_CHARS);
                    inserted = true;
                }
                if (numericChars.Count + 10 <= lcm)
                {
                    numericChars.AddRange(numChars);
                    inserted = true;
                }
                if (lowerChars.Count + 26 <= lcm)
                {
                    lowerChars.AddRange(lowChars);
                    inserted = true;
                }
                if (upperChars.Count + 26 <= lcm)
                {
                    upperChars.AddRange(uppChars);
                    inserted = true;
                }
            }
        }

        private static void ClearLastCharacter(int left)
        {
            // ReadKey echoes the pressed key, so this overwrites the echo with a space and puts
            // the cursor back where it was.
            Console.SetCursorPosition(left, Console.CursorTop);
            Console.Write(" ");
            Console.SetCursorPosition(left, Console.CursorTop);
        }

        private static bool YesNoQuestion(string question)
        {
            Console.Write(question + " [y/n]: ");
            int left = Console.CursorLeft;
            char answer = ' ';
            while (!(answer == 'y' || answer == 'n'))
            {
                // Lowercasing accepts Y and N as well, and any other key is erased before the next
                // read.
                answer = Console.ReadKey().KeyChar.ToString().ToLower()[0];
                ClearLastCharacter(left);
            }
            Console.WriteLine(answer);
            return (answer == 'y');
        }

        private static void AskUserMasterQuestion()
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("------------------------------  MASTER  QUESTION  ------------------------------");
            Console.WriteLine("If You want to create a new password with same parameters,\tpress 1");
            Console.WriteLine("If You want to re-set password generator parameters,\t\tpress 2");
            Console.WriteLine("If You want to terminate the application, feel free to\t\tpress 3");
            Console.Write("Your choice would be [1/2/3]: ");
            int left = Console.CursorLeft;
            char answer = ' ';

            while (!(answer == '1' || answer == '2' || answer == '3'))
            {
                answer = Console.ReadKey().KeyChar.ToString().ToLower()[0];
                ClearLastCharacter(left);
            }
            Console.WriteLine(answer);
            // The loop above only exits on '1', '2' or '3', so this parse always succeeds.
            masterQuestionAnswer = int.Parse(answer.ToString());
        }

        private static void TryConvertToBoolean(string caption, string value, out bool result)
        {
            Console.WriteLine(caption + " {0}", value);
            // Maps 0 and 1 to words that bool.TryParse accepts; any other value that is not true
            // or false ends the process with code 11.
            if (value == "0") value = "False";
            else if (value == "1") value = "True";
            if (!bool.TryParse(value, out result))
            {
                Console.Error.WriteLine("Could not convert given value to boolean!");
                Environment.Exit(11);
            }
        }

        private static void GetConfigurationFromUser()
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("------------------------------      SETTINGS      ------------------------------");
            Console.Write("New password length: ");
            string input = Console.ReadLine();
            if (!int.TryParse(input, out length))
            {
                Console.Error.WriteLine("Could not convert given value to integer!");
                Environment.Exit(1);
            }
            else
            {
                // The prompts ask what to avoid, so each answer is negated to get the use flag.
                useSpecChars = !YesNoQuestion("Avoid special characters?");
                useNumbChars = !YesNoQuestion("Avoid numeric characters?");
                useUpperChars = !YesNoQuestion("Avoid upper case characters?");
                // When specials, digits and upper case are all off, lower case is the only set
                // left, so it is forced on without asking.
                useLowerChars = true;
                if (useSpecChars || useNumbChars || useUpperChars)
                    useLowerChars = !YesNoQuestion("Avoid lower case characters?");
                Console.Write("How many passwords generate at once: ");
                input = Console.ReadLine();
                if (!int.TryParse(input, out iterations))
                {
                    Console.Error.WriteLine("Could not convert given value to integer!");
                    Environment.Exit(3);
                }
            }
        }

        private static void GetConfigurationFromCommandLine(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.DarkBlue;
            Console.WriteLine("---------------------- COMMAND LINE CONFIGURATION LOADED  ----------------------");
            Console.WriteLine("New password length: {0}", args[0]);
            if (!int.TryParse(args[0], out length))
            {
                Console.Error.WriteLine("Could not convert given value to integer!");
                Environment.Exit(10);
            }
            else
            {
                // Parsed values go straight into the use flags, so 1 includes the set, as the
                // usage text for [X], [N] and [B] describes.
                TryConvertToBoolean("Avoid special characters?", args[1], out useSpecChars);
                TryConvertToBoolean("Avoid numeric characters?", args[2], out useNumbChars);
                TryConvertToBoolean("Avoid upper case characters?", args[3], out useUpperChars);
                // If [X], [N] and [B] are all false, args[4] is ignored and lower case is forced
                // on.
                if (useSpecChars || useNumbChars || useUpperChars)
                    TryConvertToBoolean("Avoid lower case characters?", args[4], out useLowerChars);
                else
                    TryConvertToBoolean("Avoid lower case characters?", "1", out useLowerChars);
                Console.WriteLine("How many passwords generate at once: {0}", args[5]);
                if (!int.TryParse(args[5], out iterations))
                {
                    Console.Error.WriteLine("Could not convert given value to integer!");
                    Environment.Exit(15);
                }
                else
                {
                    TryConvertToBoolean("Copy result to clipboard?", args[6], out copyToClipboard);
                    TryConvertToBoolean("Terminate after generation?", args[7], out terminateAfterGeneration);
                }
            }
        }

        private static int NextRandom(RandomNumberGenerator random, int maxValue)
        {
            // A non-positive bound returns 0 without drawing any bytes.
            if (maxValue <= 0)
                return 0;
            byte[] buffer = new byte[4];
            // Rejection sampling keeps the result uniform; for maxValue 10 the limit is
            // 4294967290, so each remainder from 0 to 9 comes from exactly 429496729 accepted
            // values.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxValue);
            uint value;
            do
            {
                random.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % (uint)maxValue);
        }

        private static void GenerateNewPasswords()
        {
            // Both configuration paths force lower case on when the other sets are off, so this
            // list always holds at least 1820 entries.
            List<char> allChars = new List<char>();
            if (useSpecChars) allChars.AddRange(specialChars);
            if (useNumbChars) allChars.AddRange(numericChars);
            if (useUpperChars) allChars.AddRange(upperChars);
            if (useLowerChars) allChars.AddRange(lowerChars);

            RandomNumberGenerator random = new RNGCryptoServiceProvider();

            // The bound is drawn again on every test, so the loop stops at the first index that is
            // not below its own fresh draw; each pass moves the entry at i to the end of the list.
            for (int i = 0; i < NextRandom(random, allChars.Count); i++)
            {
                char temp = allChars[i];
                allChars.RemoveAt(i);
                allChars.Add(temp);
            }

            // Reserves two extra characters per line for the line break, so length 8 and 3
            // iterations give 30. Math.Max keeps a negative product from reaching the constructor.
            StringBuilder sb = new StringBuilder(Math.Max(0, (length + 2) * iterations));
            for (int j = 0; j < iterations; j++)
            {
                for (int i = 0; i < length; i++)
                {
                    sb.Append(allChars[NextRandom(random, allChars.Count)]);
                }
                // Each password ends with a line break, so newPassword always ends with one as
                // well.
                sb.AppendLine();
            }

            random.Dispose();
            newPassword = sb.ToString();
        }

        private static void PrintNewPassword()
        {
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("------------------------------   NEW  PASSWORD    ------------------------------");
            // Because of the trailing line break the split gives one more piece than there are
            // passwords; one password gives two pieces, so it is printed on the caption line.
            String[] lines = newPassword.Split('\n');
            if (lines.Count() > 2)
                Console.WriteLine("Newly generated password is: ");
            else
                Console.Write("Newly generated password is: ");
            Console.ForegroundColor = ConsoleColor.Green;
            foreach (string passLine in lines)
                Console.WriteLine(((lines.Count() > 2) ? "\t" : "") + "{0}", passLine);
            Console.ForegroundColor = ConsoleColor.Gray;

            // The command-line flag skips the prompt, and in terminate mode the prompt is never
            // shown.
            if (copyToClipboard || (!terminateAfterGeneration && YesNoQuestion("Copy new password to clipboard?")))
            {
                Clipboard.Clear();
                Clipboard.SetText(newPassword);
            }
        }

        /// <summary>
        /// The Windows Forms Clipboard calls require a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool argsLoaded = false;
            // Only zero arguments (prompt mode) or exactly eight (command-line mode) are accepted;
            // any other count prints usage and exits with code 2.
            switch (args.Count())
            {
                case 0:
                    break;
                case 8:
                    GetConfigurationFromCommandLine(args);
                    argsLoaded = true;
                    break;
                default:
                    string fileName = AppDomain.CurrentDomain.FriendlyName;
                    Console.Error.WriteLine("Wrong number of arguments!");
                    Console.WriteLine("Correct usage:");
                    Console.WriteLine("For TUI version: \"" + fileName + "\"");
                    Console.WriteLine("For Command line version: ");
				    Console.WriteLine("\t\"" + fileName + " [L] [X] [N] [B] [S] [#] [C] [T]\"");
                    Console.WriteLine("\t\t[L] - password length (number)");
                    Console.WriteLine("\t\t[X] - use special characters (true/false || 1/0)");
                    Console.WriteLine("\t\t[N] - use numeric characters (true/false || 1/0)");
                    Console.WriteLine("\t\t[S] - use lower case characters (true/false || 1/0)");
                    Console.WriteLine("\t\t[B] - use upper case characters (true/false || 1/0)");
                    Console.WriteLine("\t\t[#] - number of generation iterations (number)");
                    Console.WriteLine("\t\t[C] - copy result to clipboard (true/false || 1/0)");
                    Console.WriteLine("\t\t[T] - terminate after generation (else TUI) (true/false || 1/0)");
                    Console.WriteLine();
                    Console.WriteLine("\t\tNOTE: if all [X] [N] [B] [S] are FALSE, [S] is considered TRUE");
                    Environment.Exit(2);
                    break;
            }
            // The pools do not depend on the settings, so they are built only once.
            InitializeCharArrays();
            do
            {
                if (!argsLoaded)
                    GetConfigurationFromUser();
                // Cleared so that choosing 2 later prompts for settings instead of reusing the
                // arguments.
                argsLoaded = false;

                // The inner loop repeats on choice 1, choice 2 falls through to the outer loop to
                // reconfigure, and choice 3 or terminate mode ends both loops.
                do
                {
                    GenerateNewPasswords();
                    PrintNewPassword();
                    // The command-line copy request applies only to the first round, so later
                    // rounds ask again.
                    copyToClipboard = false;
                    if(!terminateAfterGeneration)
                        AskUserMasterQuestion();
                } while (masterQuestionAnswer != 2 && masterQuestionAnswer != 3 && !terminateAfterGeneration);
			} while (masterQuestionAnswer != 3 && !terminateAfterGeneration);
		}
	}
}
