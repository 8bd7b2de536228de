namespace ReputationProvider.Common.Helper
{
    using System;

    /// <summary>
    /// Classe per la generazione di un ID univoco
    /// </summary>
    public static class RequestIDGenerator
    {
        private static string _requestID;

        /// <summary>
        /// The identifier is static, so each call replaces it for every caller in the process.
        /// RequestID stays null until the first call.
        /// </summary>
        public static void GenerateId()
        {
            RequestID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Variabile contenente l'ID da visualizzare all'intero dei log
        /// </summary>
        public static string RequestID
        {
            get { return _requestID; }
            private set
            {
                _requestID = value;
            }
        }
    }
}
