namespace Epic.OnlineServices
{
    /// <summary>
    /// Wraps any object in a reference type with a public getter and a private setter.
    /// </summary>
    internal sealed class BoxedData
    {
        public object Data { get; private set; }

        public BoxedData(object data)
        {
            Data = data;
        }
    }
}
