/*
 * Keeps one shared set of window sizes, created on the first read of Instance; Dialog starts at
 * 1000 by 800 and any caller may change it.
 */
using System.Windows;

namespace SQLServer2MongoDb.Styles
{
    /// <summary>
    /// Standard sizes of the program's windows.
    /// </summary>
    public class SizeManager
    {
        private static SizeManager _instance;

        public Size Dialog { get; set; } = new Size(1000, 800);

        public static SizeManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SizeManager();
                }

                return _instance;
            }
        }
    }
}
