/*
 * Holds a two-coordinate point for data contract serialization, with Order placing X before Y in
 * the serialized form.
 */
namespace Bribevo.Cad.Abstractions
{
    [System.Runtime.Serialization.DataContract]
    public sealed class CadPoint
    {
        /// <summary>
        /// Leaves both coordinates at zero until they are set.
        /// </summary>
        public CadPoint()
        {
        }

        public CadPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        [System.Runtime.Serialization.DataMember(Order = 1)]
        public double X { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 2)]
        public double Y { get; set; }
    }
}
