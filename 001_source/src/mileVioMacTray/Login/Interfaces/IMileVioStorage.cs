/*
 * Disposable storage that looks up and saves MileVio user info by id and authenticated user info
 * by key.
 */
using System;
using mileVioMacTray.Login.Models;

namespace mileVioMacTray.Login.Interfaces
{
    public interface IMileVioStorage: IDisposable
    {
        MileVioUserInfo MileVioUserInfoById(string id);
        AuthenticatedUserInfo AuthenticatedUserInfoByKey(string key);
        void SaveMileVioUserInfoWithId(MileVioUserInfo userInfo);
        void SaveAuthenticatedUserInfo(AuthenticatedUserInfo authenticatedUserInfo);
    }
}
