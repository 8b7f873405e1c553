namespace MLxReceiver
{
    /// <summary>
    /// BLE受信イベント種類
    /// </summary>
    public enum BLEEventType
    {
        /// <summary>
        /// 接続状態の通知（Messageに状態）
        /// </summary>
        STATUS,

        /// <summary>
        /// ログインユーザーの受信（Messageに認証コード）
        /// </summary>
        LOGIN_USER,

        /// <summary>
        /// テキストデータの受信完了（Messageに本文）
        /// </summary>
        TRANSFER,

        /// <summary>
        /// 画像データの受信完了（BinaryにJPEGデータ）
        /// </summary>
        IMAGE,

        /// <summary>
        /// データ受信中
        /// </summary>
        RECVSTART,
    }
}
