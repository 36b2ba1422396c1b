namespace Epic.OnlineServices
{
    /// <summary>
    /// Wraps any object in a reference type with a read-only public setter.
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
