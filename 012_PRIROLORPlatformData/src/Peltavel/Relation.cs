/*
 * Pairs a source object and a destination object with a RelationType. The generic form exposes the
 * same two objects under their static types.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
    internal class Relation
    {
        public Relation(RelationType relationType, object source, object destination)
        {
            Source = source;
            Destination = destination;
            RelationType = relationType;
        }

        public object Source { get; protected set; }
        public object Destination { get; protected set; }

        public RelationType RelationType { get; protected set; }
    }

    internal class Relation<TSource, TDestination>:Relation
    {
        public Relation(RelationType relationType, TSource source, TDestination destination):base(relationType,source,destination)
        {
        }

        /// <summary>
        /// These properties hide the base ones with new, so code holding the base type still sees
        /// object. The casts throw if the stored object is not of the expected type.
        /// </summary>
        public new TSource Source
        {
            get{ return (TSource)base.Source; }
            set{ base.Source = value; }
        }
        public new TDestination Destination
        {
            get{ return (TDestination)base.Destination; }
            set{ base.Destination = value; }
        }
    }
}
