/*
 * Callbacks a WebSocket layer calls on its owner: server open and message handlers and client
 * message handlers return reply text, finish calls end each side, lookups give a thumbnail and a
 * zip path by id, and PhonePort supplies a port.
 */
using System;

namespace ZalreFen.League
{
    public delegate void UpdateSource();
    public interface IWebSocketHandle
    {
        /// <summary>
        /// 服务器端
        /// </summary>
        /// <returns></returns>
        string Server_OnOpen();
        string Server_OnMessage(String data);
        void Server_Finish();
        /// <summary>
        /// 客户端
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string Client_OnMessage(String data);
        void Client_Finish();


        byte[] GetThumbById(string id);

        string GetZipFilePathById(string id);

        int PhonePort { get; }
    }
}
