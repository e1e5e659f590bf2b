using System;
namespace DynamicObjects
{
    /// <summary>
    /// Carries one connection request between a binder and its client handler. The handler fills
    /// Connection or Transaction, and SqlBinderBase reads them back after the event returns.
    /// </summary>
    public class ClientConnectionEventArgs
    {
        private ClientConnectionEventType type;
        public ClientConnectionEventType Type
        {
            get { return this.type; }
        }
        /// <summary>
        /// Handlers may overwrite these fields. A null left here means the handler supplied
        /// nothing.
        /// </summary>
        public object Connection = null;
        public object Transaction = null;
        /// <summary>
        /// Inicializuje novou instanci třídy ClientConnectionEventArgs.
        /// </summary>
        /// <param name="type">Typ požadavku</param>
        public ClientConnectionEventArgs(ClientConnectionEventType type)
        {
            this.type = type;
        }
        /// <summary>
        /// Inicializuje novou instanci třídy ClientConnectionEventArgs.
        /// </summary>
        /// <param name="type">Typ požadavku</param>
        /// <param name="connection">Existující spojení</param>
        /// <param name="transaction">Transakce</param>
        public ClientConnectionEventArgs(ClientConnectionEventType type,object connection,object transaction)
        {
            this.type = type;
            this.Connection = connection;
            this.Transaction = transaction;
        }
    }
}
