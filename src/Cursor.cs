namespace TorroTo.Emulation
{
    /// <summary>
    /// Cursor: sets and gets the cursor position.
    /// </summary>
    internal class Cursor : ICursor
    {
        private Hllapi.Hllapi hllapi = new Hllapi.Hllapi();

        public StatusCode Set(ScreenPosition position)
        {
            return hllapi.Set(position);
        }

        public StatusCode Get(out ScreenPosition position)
        {
            return hllapi.Get(out position);
        }
    }
}
