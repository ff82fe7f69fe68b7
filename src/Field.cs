/*
 * Forwards each field call unchanged to this object's own Hllapi.Hllapi instance and returns that
 * status code. The methods that take a position by ref let the call hand a position back, which
 * QWS3270.AtRowColumn turns into row and column.
 */
using System;

namespace TorroTo.Emulation
{
    /// <summary>
    /// Field: length, position, text and attribute of the fields on the screen.
    /// </summary>
    internal class Field : IField
    {
        /// <summary>
        /// Made when the Field is built and used by every method, so all field calls of one Field
        /// go through the same instance.
        /// </summary>
        private Hllapi.Hllapi hllapi = new Hllapi.Hllapi();

        public StatusCode GetLength(ScreenPosition position, ref int length)
        {
            return hllapi.GetLength(position, ref length);
        }

        public StatusCode GetNextLength(ScreenPosition position, ref int length, FieldType fieldType)
        {
            return hllapi.GetNextLength(position, ref length, fieldType);
        }

        public StatusCode GetPreviousLength(ScreenPosition position, ref int length, FieldType fieldType)
        {
            return hllapi.GetPreviousLength(position, ref length, fieldType);
        }

        public StatusCode GetPosition(ref ScreenPosition position)
        {
            return hllapi.GetPosition(ref position);
        }

        public StatusCode GetNextPosition(ref ScreenPosition position, FieldType fieldType)
        {
            return hllapi.GetNextPosition(ref position, fieldType);
        }

        public StatusCode GetPreviousPosition(ref ScreenPosition position, FieldType fieldType)
        {
            return hllapi.GetPreviousPosition(ref position, fieldType);
        }

        public StatusCode GetText(ScreenPosition position, ref String fieldText, int toCopy)
        {
            return hllapi.GetText(position, ref fieldText, toCopy);
        }

        public StatusCode SetText(ScreenPosition position, String fieldText)
        {
            return hllapi.SetText(position, fieldText);
        }

        /// <summary>
        /// Search maps to the wrapper's SearchField call, not to a method named Search.
        /// </summary>
        public StatusCode Search(ref ScreenPosition position, String searchText)
        {
            return hllapi.SearchField(ref position, searchText);
        }

        /// <summary>
        /// attribute is filled by the wrapper through ref; QWS3270.FieldAttribute builds the
        /// position from row and column.
        /// </summary>
        public StatusCode Attribute(ScreenPosition position, ref byte attribute)
        {
            return hllapi.Attribute(position, ref attribute);
        }
    }
}
