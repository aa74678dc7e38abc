/*
 * Holds an ordered queue of SchemeTransformUnit items. TransformQueue returns a fresh copy on
 * every read, so callers can drain it without emptying the transform. Merge appends another
 * transform's units in order.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    internal class SchemeTransform
    {
        public void EnqueueTransform(SchemeTransformUnit transformUnit)
        {
            _transformQueue.Enqueue(transformUnit);
        }

        public void Merge(SchemeTransform transform)
        {
            Queue<SchemeTransformUnit> anotherQueue = transform.TransformQueue;
            while (anotherQueue.Count > 0)
            {
                _transformQueue.Enqueue(anotherQueue.Dequeue());
            }
        }

        public Queue<SchemeTransformUnit> TransformQueue => new Queue<SchemeTransformUnit>(_transformQueue);

        public int Count => _transformQueue.Count;

        private readonly Queue<SchemeTransformUnit> _transformQueue = new Queue<SchemeTransformUnit>();
    }
}
