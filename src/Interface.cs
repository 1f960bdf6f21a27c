/*
 * Declares the contracts and shared types of the device layer. IComm is the raw byte link that
 * SyncSocket implements, ICommPort is the scanned port that CommPortEther implements, and
 * IMonitorDevice and IConfigurableDevice describe devices addressed by session number, provider
 * index and data number. The delegates carry a port's callbacks: CommEvent on every open attempt
 * and close, and OnPortScanHandler on each scan, whose return value decides whether the port stays
 * connected. The enums supply result and stop codes, and MonitorSession uses the stop codes.
 */
using System;

using MelviRix.Data.Core;

namespace MelviRix.Device
{
    /// <summary>
    /// Error code of devices.
    /// </summary>
    public enum GXCommError
    {
        /// <summary>
        /// None comes first, so it is the default value of a GXCommError field.
        /// </summary>
        None,                   //正常處理終わった場合
	    CommErr,                //Ethernet通信エラー
	    CommandErr,             //パラメータ/コマンドコードエラー
	    ErrDevType,             //デバイスエラー外形タイプ不一致
	    ErrMeasMode,            //処理モードエラー
	    ErrMonitorGroupConfig,  //アナログ入力、内部演算などで監視グループ1-5、グループ6-10、グループ11-15以外に割り付けられている
    }

    /// <summary>
    /// 登入錯誤代碼
    /// </summary>
    public enum LoginErrorCode
    {
        /// <summary>
        /// None is the success value that Login returns.
        /// </summary>
        None,
        ConnectError,
        LoginInfoError,
        ReachMaxConnect,
    }

    /// <summary>
    /// 監視錯誤類型
    /// </summary>
    public enum MonitorErrorType
    {
        /// <summary>
        /// The handler receives one of these through MonitorErrorEventHandler together with the
        /// sender.
        /// </summary>
        ConnectFailed,
        FirstConnectFailed,
        AccessDenied,
        ReadDataError,
        NoAvailableChannel
    }

    /// <summary>
    /// 監視錯誤事件
    /// </summary>
    public delegate void MonitorErrorEventHandler(object sender, MonitorErrorType errType);

    /// <summary>
    /// 終止Session停止原因
    /// </summary>
    public enum MonitorSessionStopReason
    {
        /// <summary>
        /// MonitorSession starts with None, and StopSession replaces it with the given reason.
        /// </summary>
        None,
        ConfigChanged,
        DataLack,
        ManualStop
    }

    /// <summary>
    /// 連線埠開啟或關閉時所呼叫的函數
    /// </summary>
    /// <param name="comm">連線埠</param>
    /// <param name="result">操作結果</param>
    public delegate void CommEvent(ICommPort comm, bool result);

    /// <summary>
    /// 連線埠掃描時所呼叫的函數
    /// </summary>
    /// <param name="comm">連線埠</param>
    /// <param name="time">掃描時間</param>
    /// <param name="dataLack">是否有錯過的掃描時間</param>
    /// <returns>掃描成功回傳true</returns>
    public delegate bool OnPortScanHandler(ICommPort comm, DateTime time, bool dataLack);

    /// <summary>
    /// 通訊連線
    /// </summary>
    public interface IComm
    {
        /// <summary>
        /// SyncSocket treats two links as the same only when both host string and port match.
        /// </summary>
        bool IsSame(IComm comm);
        /// <summary>
        /// CommPortEther puts this text into its open, close and scan log lines.
        /// </summary>
        string GetDisplayAddress();
        bool IsOpen();
        /// <summary>
        /// CommPortEther catches exceptions from this call and treats them as a failed open.
        /// </summary>
        bool Open();
        /// <summary>
        /// CommPortEther calls this after a failed scan and when its scan thread stops.
        /// </summary>
        void Close();
        /// <summary>
        /// In SyncSocket, true means the full length was accepted in one send.
        /// </summary>
        bool Send(byte[] buf, int length);
        /// <summary>
        /// In SyncSocket, false covers a closed link, a timeout and a peer that closed the
        /// connection.
        /// </summary>
        bool Receive(byte[] buf, ref int length);
        bool Receive(byte[] buf, int offset, int size, ref int length);
        /// <summary>
        /// In SyncSocket, the timeout overloads replace the socket's timeout for this call only.
        /// </summary>
        bool Send(byte[] buf, int length, int timeout);
        bool Receive(byte[] buf, ref int length, int timeout);
    }

    /// <summary>
    /// 通訊埠
    /// </summary>
    public interface ICommPort
    {
        /// <summary>
        /// Returning false from this handler makes CommPortEther close the link and retry after 30
        /// seconds.
        /// </summary>
        OnPortScanHandler OnPortScan { get; set; }
        CommEvent OnOpenEvent { get; set; }
        CommEvent OnCloseEvent { get; set; }
        IComm Comm { get; }
        /// <summary>
        /// This is read-only here; in CommPortEther only Start and the scan loop change it.
        /// </summary>
        CommStatus CommStatus { get; }
        /// <summary>
        /// In CommPortEther, a new value takes effect only when the port next goes through its
        /// reopen path.
        /// </summary>
        TimeSpan Interval { get; set; }
        void Start();
        void Stop();
        /// <summary>
        /// In CommPortEther, the action runs on the scan thread between scans and the caller blocks
        /// until it finishes; once stopping has begun it is skipped.
        /// </summary>
        void SyncExecute(Action action);
    }

    /// <summary>
    /// 可執行的物件
    /// </summary>
    public interface IExecutable
    {
        /// <summary>
        /// 執行
        /// </summary>
        /// <param name="count">執行次數</param>
        void OnExecute(long count);
    }

    /// <summary>
    /// 可供監視的裝置
    /// </summary>
    public interface IMonitorDevice
    {
        #region 基本為 Connection

        /// <summary>
        /// 裝置流水號，檢查用
        /// </summary>
        Int64 ID { get; }

        /// <summary>
        /// 監視異常事件
        /// </summary>
        MonitorErrorEventHandler OnMonitorError { get; set; }

        /// <summary>
        /// 開啟連線。
        /// </summary>
        /// <returns>傳回開啟連線是否成功</returns>
        bool Start();

        /// <summary>
        /// 停止連線。
        /// </summary>
        void Stop();

        #endregion

        #region 處理程序啟動與中斷

        /// <summary>
        /// 用來開始數學演算
        /// </summary>
        /// <returns>成功回傳true</returns>
        bool StartMath();

        /// <summary>
        /// 用來停止數學演算
        /// </summary>
        /// <returns>成功回傳true</returns>
        bool StopMath();

        /// <summary>
        /// 復歸
        /// 用來復歸數學演算
        /// </summary>
        /// <returns>成功回傳true</returns>
        bool ResetMath();

        /// <summary>
        /// 開始記錄
        /// </summary>
        /// <returns>成功回傳true</returns>
        bool StartRecord();
        /// <summary>
        /// This is the counterpart of StartRecord and likewise returns true on success.
        /// </summary>
        bool StopRecord();

        #endregion

        #region 裝置間隔

        /// <summary>
        /// 取得記錄間隔
        /// </summary>
        /// <param name="monitorGroupIndex">監視組別(從0開始數)</param>
        /// <param name="recordInterval">記錄週期</param>
        /// <returns>成功回傳true</returns>
        bool GetRecordInterval(int monitorGroupIndex, out double recordInterval);

        /// <summary>
        /// 取得監視間隔
        /// </summary>
        /// <param name="monitorGroupIndex">監視組別(從0開始數)</param>
        /// <param name="monitorInterval">監視週期</param>
        /// <returns>成功回傳true</returns>
        bool GetMonitorInterval(int monitorGroupIndex, out double monitorInterval);

        /// <summary>
        /// 監視Session是否已經開始
        /// </summary>
        /// <returns>開了回傳真，沒開回傳假</returns>
        bool IsMonitorSessionStarted();

        #endregion

        #region 監視Session

        /// <summary>
        /// 取得最新監視Session編號
        /// </summary>
        /// <returns>如果傳回 -1 則表示不存在 Session，而有效的編號從 0 開始</returns>
        Int64 GetNewestSessionNo();

        /// <summary>
        /// 取得監視設定
        /// </summary>
        /// <param name="sessionNo">session編號</param>
        /// <returns>如果sessionNo不正確會傳回空值</returns>
        DeviceMonitorSetting GetSetting(Int64 sessionNo);

        /// <summary>
        /// 取得下一個監視 Session 的編號
        /// </summary>
        /// <param name="sessionNo">目前的監視編號</param>
        /// <param name="nextSessionNo">下一個監視編號</param>
        /// <returns>如果 sessionNo 是目前最新的監視編號，則傳回 false</returns>
        bool GetNextSessionNo(Int64 sessionNo, out Int64 nextSessionNo);

        /// <summary>
        /// Session是否已經停止
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <returns>傳回true表session已停止，false為正常監視中</returns>
        bool IsSessionStopped(Int64 sessionNo);

        /// <summary>
        /// 取得session停止運行編號
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="reason">停止原因</param>
        /// <returns>傳回判斷後的結果。如果傳回 true 則表示 sessionNo 對應的 Session 存在且已經停止正常運作</returns>
        bool GetSessionStopReason(Int64 sessionNo, out MonitorSessionStopReason reason);

        /// <summary>
        /// 計算兩個Session的資料遺失數量
        /// </summary>
        /// <param name="preSessionNo">舊的Session編號</param>
        /// <param name="nextSessionNo">新的Session編號</param>
        /// <param name="dataProviderIndex">資料提供器編號</param>
        /// <param name="num">遺失數量</param>
        /// <returns>計算成功為true</returns>
        bool GetDataLackNum(Int64 preSessionNo, Int64 nextSessionNo, int dataProviderIndex, out Int64 num);

        #endregion

        #region 取得裝置資料提供器編號

        /// <summary>
        /// Data提供器數量
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <returns>傳回尚有的監視群組資料提供器數量</returns>
        Int32 GetDataProviderNum(Int64 sessionNo);

        /// <summary>
        /// Data提供器原始時間
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="dataProviderIndex">資料提供器索引</param>
        /// <returns>傳回資料提供器該監視群組的原始時間</returns>
        DateTime GetOriginTime(Int64 sessionNo, Int32 dataProviderIndex);

        /// <summary>
        /// 原始編號
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="dataProviderIndex">資料提供器索引</param>
        /// <returns>傳回資料提供器該監視群組的原始編號</returns>
        Int64 GetOriginNo(Int64 sessionNo, Int32 dataProviderIndex);

        /// <summary>
        /// 取得Data編號範圍
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="dataProviderIndex">資料提供器索引</param>
        /// <param name="startNo">最開始的編號</param>
        /// <param name="endNo">最後的編號</param>
        void GetDataRange(Int64 sessionNo, Int32 dataProviderIndex, out Int64 startNo, out Int64 endNo);

        #endregion

        #region 通訊取得scanData

        /// <summary>
        /// 根據Data編號得到Scan資料
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="dataProviderIndex">資料提供器索引</param>
        /// <param name="dataNo">Data編號</param>
        /// <param name="data">回傳的scan資料</param>
        void GetScanData(Int64 sessionNo, Int32 dataProviderIndex, Int64 dataNo, out byte[] data);

        /// <summary>
        /// 取得一群監視資料
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="dataProviderIndex">資料提供器索引</param>
        /// <param name="startDataNo">開始的編號</param>
        /// <param name="maxDataNum">最大長度</param>
        /// <param name="data">回傳資料</param>
        /// <returns>回傳資料長度</returns>
        Int64 GetMultiScanData(Int64 sessionNo, Int32 dataProviderIndex, Int64 startDataNo, Int64 maxDataNum, out byte[] data);

        #endregion

        #region 障礙(通訊用)

        /// <summary>
        /// 建立障礙
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="dataProviderIndex">資料提供器索引</param>
        /// <returns>障礙編號</returns>
        Int64 CreateBarricade(Int64 sessionNo, Int32 dataProviderIndex);

        /// <summary>
        /// 更新障礙編號
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="dataProviderIndex">資料提供器索引</param>
        /// <param name="id">障礙編號</param>
        /// <param name="dataNo">Data編號(需要轉換)</param>
        void UpdateBarricade(Int64 sessionNo, Int32 dataProviderIndex, Int64 id, Int64 dataNo);

        /// <summary>
        /// 移除障礙
        /// </summary>
        /// <param name="sessionNo">監視session編號</param>
        /// <param name="dataProviderIndex">資料提供器索引</param>
        /// <param name="id">障礙編號</param>
        void RemoveBarricade(Int64 sessionNo, Int32 dataProviderIndex, Int64 id);

        #endregion

        #region 裝置狀態取得細部

        /// <summary>
        /// 從連線取得裝置狀態
        /// </summary>
        /// <returns>傳回裝置狀態</returns>
        CommStatus GetCommStatus();

        /// <summary>
        /// 取得裝置序列號
        /// </summary>
        string GetDeviceSerialNo();

        #endregion
    }

    /// <summary>
    /// 可設定的裝置。
    /// </summary>
    public interface IConfigurableDevice
    {
        /// <summary>
        /// 送出戶名及密碼給裝置，請裝置進行登入。
        /// </summary>
        /// <param name="userName">戶名。</param>
        /// <param name="userID">識別碼。</param>
        /// <param name="password">密碼。</param>
        /// <returns>傳回登入錯誤代碼。如果傳回 LoginErrorCode.None 表示登入成功。</returns>
        LoginErrorCode Login(string userName, string userID, string password);

        /// <summary>
        /// 送出登出指示給裝置，請裝置進行登出。
        /// </summary>
        bool Logout();

        /// <summary>
        /// 從裝置讀取設定值。
        /// </summary>
        /// <param name="func">進度報告函數。</param>
        /// <returns>傳回錯誤代碼。如果傳回 GXCommError.None 則表示操作成功。</returns>
        GXCommError ReadDeviceSetting(ReportProgressFunc func = null);

        /// <summary>
        /// 將設定值寫入裝置。
        /// </summary>
        /// <param name="func">進度報告函數。</param>
        /// <returns>傳回錯誤代碼。如果傳回 GXCommError.None 則表示操作成功。</returns>
        GXCommError WriteDeviceSetting(ReportProgressFunc func = null);

        /// <summary>
        /// 讀取設定的索引
        /// </summary>
        /// <param name="key">設定的索引</param>
        /// <returns>讀取是否完成</returns>
        bool ReadSettingKey(out string key);

        /// <summary>
        /// 重新建構裝置。
        /// </summary>
        /// <returns>如果傳回值為 true 表示重建成功。</returns>
        bool ReconstructDevice();

        /// <summary>
        /// 開始數學演算。
        /// </summary>
        /// <returns>傳回操作是否成功。</returns>
        bool StartMath();

        /// <summary>
        /// 停止數學演算。
        /// </summary>
        /// <returns>傳回操作是否成功。</returns>
        bool StopMath();

        /// <summary>
        /// 復歸數學演算。
        /// </summary>
        /// <returns>傳回操作是否成功。</returns>
        bool ResetMath();

        /// <summary>
        /// 開始記錄。
        /// </summary>
        /// <returns>傳回操作是否成功。</returns>
        bool StartRecord();

        /// <summary>
        /// 停止記錄。
        /// </summary>
        /// <returns>傳回操作是否成功。</returns>
        bool StopRecord();
    }
}
