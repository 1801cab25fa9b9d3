namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// 최대학의 Seq.를 추적한다.
    /// </summary>
    internal sealed class MaxNumber
    {
        /// <summary>
        /// Starts at 1 and only rises, so after any series of Update calls it holds the largest
        /// number seen, and never less than 1.
        /// </summary>
        public int Value;

        /// <summary>
        /// 인스턴스를 초기화한다.
        /// </summary>
        public MaxNumber()
        {
            this.Value = 1;
        }

        /// <summary>
        /// 추적중인 seq. 및 최대값을 수정한다.
        /// </summary>
        /// <param name="newNumber">새로 조회된 번호</param>
        public void Update(int newNumber)
        {
            if (newNumber > this.Value)
            {
                this.Value = newNumber;
            }
        }
    }
}
