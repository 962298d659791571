namespace MultiCommon {
    using System;
    
    
    internal class CultureControl {
        
        private static global::System.Resources.ResourceManager _rm;
        private static System.Reflection.Assembly _asm;
        private static global::System.Globalization.CultureInfo _culture;
        private static global::System.Globalization.CultureInfo _uiculture;

        /// <summary>
        /// Load Culture
        /// </summary>
        public static void InitCulture()
        {
            _asm = System.Reflection.Assembly.GetExecutingAssembly();
            _rm = new System.Resources.ResourceManager(_asm.GetName().Name + ".Resources.Res", _asm);

            //Culture Change
            _culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            _uiculture = System.Threading.Thread.CurrentThread.CurrentUICulture;
        }
        
        /// <summary>
        ///   Change Culture
        /// </summary>
        public static bool SetCulture(string lang)
        {
            bool reVal = false;

            if (_rm == null) InitCulture();
            try
            {
                //Culture Change
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(lang);
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(lang);
                // A later failed change falls back to this one.
                _culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                _uiculture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                reVal = true;
            }
            catch (System.Exception)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = _culture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = _uiculture;
            }
            return reVal;
        }

        /// <summary>
        ///   Read Resource
        /// </summary>
        public static string GetResString(string idval)
        {
            if (_rm == null) InitCulture();
            return _rm.GetString(idval);
        }
    }
}
