/*
 * Generic message containers that carry one, three or four typed values. Every variant derives
 * from the non-generic Message, so all share one base type, and the values are fixed at
 * construction or by derived classes through the protected setters.
 */
namespace DesignPatterns
{
    public class Message
    {
        public Message() { }
    }

    /// <summary>
    /// Single-value form; Data0 is the value the console and IP-change handlers read.
    /// </summary>
    public class Message<T0> : Message
    {
        public T0 Data0 { get; protected set; }

        public Message() : base() { }

        public Message(T0 data0) : base()
        {
            this.Data0 = data0;
        }
    }

    public class Message<T0, T1, T2, T3> : Message
    {
        public T0 Data0 { get; protected set; }
        public T1 Data1 { get; protected set; }
        public T2 Data2 { get; protected set; }
        public T3 Data3 { get; protected set; }

        public Message() : base() { }

        public Message(T0 data0, T1 data1, T2 data2, T3 data3) : base()
        {
            this.Data0 = data0;
            this.Data1 = data1;
            this.Data2 = data2;
            this.Data3 = data3;
        }
    }

    public class Message<T0, T1, T2> : Message
    {
        public T0 Data0 { get; protected set; }
        public T1 Data1 { get; protected set; }
        public T2 Data2 { get; protected set; }

        public Message() : base() { }

        public Message(T0 data0, T1 data1, T2 data2) : base()
        {
            this.Data0 = data0;
            this.Data1 = data1;
            this.Data2 = data2;
        }
    }
}
