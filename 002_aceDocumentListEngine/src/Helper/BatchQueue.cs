using System;
using System.Collections.Generic;
using System.Collections;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// Blocked Queue로, 전체 행을 정해진 크기(blockSize)로 묶는다.
    /// </summary>
    /// <typeparam name="T">행(Entity)형식</typeparam>
    internal sealed class BatchQueue<T> : IEnumerable<T[]>
    {
        /// <summary>
        /// Blocks are built up front; enumeration dequeues them, so an instance can be walked only
        /// once and a second foreach yields nothing.
        /// </summary>
        private Queue<T[]> _innerQueue;

        /// <summary>
        /// BatchQueue 인스턴스를 초기화한다.
        /// </summary>
        /// <param name="items">순서대로 나열되는 행의 전체</param>
        /// <param name="blockSize">BlockSize</param>
        public BatchQueue(T[] items, int blockSize)
        {
            this._innerQueue = new Queue<T[]>();

            int blocks = items.Length / blockSize;
            for (int i = 0; i < blocks; i++)
            {
                T[] buff = new T[blockSize];
                Array.Copy(items, (i * blockSize), buff, 0, blockSize);

                this._innerQueue.Enqueue(buff);
            }

            // Remainder that did not fill a whole block; an empty items array enqueues nothing.
            int last = items.Length - (blocks * blockSize);
            if (last > 0)
            {
                T[] buff = new T[last];
                Array.Copy(items, (blocks * blockSize), buff, 0, last);

                this._innerQueue .Enqueue(buff);
            }
        }

        /// <summary>
        /// 적재된 Block을 순서대로 꺼내는 열거자를 반환한다.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<T[]> GetEnumerator()
        {
            // Dequeuing while iterating empties the queue as it goes.
            while (this._innerQueue.Count > 0)
            {
                T[] buff = this._innerQueue.Dequeue();
                yield return buff;
            }
        }

        /// <summary>
        /// 적재된 Block을 순서대로 꺼내는 열거자를 반환한다.
        /// </summary>
        /// <returns></returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
