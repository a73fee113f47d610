/*
 * Checks whether the internet is reachable by pinging public hosts, reads a download's size from
 * its Content-Length header, and gives Unix-epoch timestamps. The async check pings one domestic
 * host, then one foreign host, and stops at the first success. The sync check tries four hosts in
 * turn the same way. Ping errors are logged, not thrown, so callers see only true or false.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

public class NetworkUtils
{
	public static bool CheckNeteworkConnect()
	{
		// Blocks the calling thread until the async check completes, which can mean waiting on
		// both pings. The awaits below do not resume on the caller's context, so a blocked
		// single-threaded context cannot deadlock the call.
		return CheckNetworkIsConnectAsync().Result;
	}

	/// <summary>
	/// 测试Ping是否成功
	/// </summary>
	// 优先检测国内的，如果国内的可以ping同，则直接返回为true
	// 如果国内的不可以，则检测国外的，适合出海推广
	// 允许某个连接不可用
	public static async Task<bool> CheckNetworkIsConnectAsync()
	{
		bool connectStatus = false;
		try
		{
			//检测国内的百度
			string cnNode = "www.baidu.com";
			using Ping cnPinger = new Ping();
			// A reply other than Success is logged and the code moves on to the foreign host; an
			// exception, such as a failed name lookup, is logged and moves on the same way.
			PingReply pingReplyCn = await cnPinger.SendPingAsync(cnNode).ConfigureAwait(false);
			if (pingReplyCn != null && pingReplyCn.Status == IPStatus.Success)
			{
				return true;
			}
			else
			{
				Logger.Error(" checkNetworkIsConnectAsync cnNode status " + pingReplyCn.Status.ToString());
			}
		}
		catch (Exception e)
		{
			connectStatus = false;
			Logger.Error(" checkNetworkCnAsync error " + e.Message);
		}

		if (connectStatus)
		{
			return true;
		}

		try
		{
			//检测国外的谷歌
			string foreignNode = "www.google.com";
			using Ping foreignPinger = new Ping();
			PingReply pingReplyForeign = await foreignPinger.SendPingAsync(foreignNode).ConfigureAwait(false);
			if (pingReplyForeign != null && pingReplyForeign.Status == IPStatus.Success)
			{
				return true;
			}
		}
		catch (Exception e)
		{
			connectStatus = false;
			Logger.Error(" checkNetworkForeignAsync  error " + e.Message);
		}

		// Reached only when neither host answered, so the result is false.
		return connectStatus;
	}

	/// <summary>
	/// Each helper can block for up to its 10000 ms timeout, so when no host answers, this call can
	/// wait around 40 seconds plus name lookups.
	/// </summary>
	public static bool CheckNeteworkConnectSync()
	{
		//检测百度
		if (PingChinaBaiduNode())
		{
			return true;
		}

		//检测淘宝 
		if (PingChinaTaobaoNode())
		{
			return true;
		}

		//检测QQ 
		if (PingChinaQQNode())
		{
			return true;
		}

		//检测谷歌 
		if (PingForeignNode())
		{
			return true;
		}

		return false;
	}

	static bool PingChinaBaiduNode()
	{
		try
		{
			string cnNode = "www.baidu.com";
			using Ping cnPinger = new Ping();
			// A timeout comes back as a status other than Success and is logged; name-lookup and
			// socket errors go to the catch instead.
			PingReply replyCn = cnPinger.Send(cnNode, 10000);
			if (replyCn.Status == IPStatus.Success)
			{
				return true;
			}
			else
			{
				Logger.Error(" ChinaNode 1  Error " + replyCn.Status.ToString());
			}
		}
		catch (Exception e)
		{
			Logger.Error(" ChinaNode 1  Error " + e.Message);
		}

		return false;
	}

	static bool PingChinaTaobaoNode()
	{
		try
		{
			//检测淘宝 
			string cnNode = "www.taobao.com";
			using Ping cnPinger = new Ping();
			PingReply replyCn = cnPinger.Send(cnNode, 10000);
			if (replyCn.Status == IPStatus.Success)
			{
				return true;
			}
			else
			{
				Logger.Error("ChinaNode 2  Error " + replyCn.Status.ToString());
			}
		}
		catch (Exception e)
		{
			Logger.Error(" ChinaNode 2  Error " + e.Message);
		}

		return false;
	}

	static bool PingChinaQQNode()
	{
		try
		{
			//检测QQ 
			string cnNode = "www.qq.com";
			using Ping cnPinger = new Ping();
			PingReply replyCn = cnPinger.Send(cnNode, 10000);
			if (replyCn.Status == IPStatus.Success)
			{
				return true;
			}
			else
			{
				Logger.Error(" ChinaNode 3  Error " + replyCn.Status.ToString());
			}
		}
		catch (Exception e)
		{
			Logger.Error(" ChinaNode 3  Error " + e.Message);
		}

		return false;
	}

	static bool PingForeignNode()
	{
		try
		{
			//检测谷歌 
			string foreignNode = "www.google.com";
			using Ping foreignPinger = new Ping();
			// Unlike the other helpers, this one doesn't log a reply other than Success; it logs
			// only exceptions.
			PingReply replyForeign = foreignPinger.Send(foreignNode, 10000);

			if (replyForeign.Status == IPStatus.Success)
			{
				return true;
			}
		}
		catch (Exception e)
		{
			Logger.Error(" ForeignNode  Error " + e.Message);
		}


		return false;
	}

	/// <summary>
	/// 获取下载内容的尺寸
	/// 单位为Byte
	/// </summary>
	public static bool GetDownloadContentSize(string url, out ulong size)
	{
		// Returns false only when an exception is thrown, such as for an unreachable host or an
		// error status from GetResponse; a missing or non-numeric Content-Length still returns
		// true with size 0.
		bool result = true;
		HttpWebRequest httpWebRequest = null;
		HttpWebResponse httpWebResponse = null;
		size = 0;
		try
		{
			httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
			httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;

			ulong outSize;
			if (UInt64.TryParse(httpWebResponse.Headers[HttpRequestHeader.ContentLength], out outSize))
			{
				size = outSize;
			}
		}
		catch (Exception e)
		{
			Logger.Error(" ------>  GetDownloadContentSize  Error " + e.Message + " Url " + url + " ");
			result = false;
		}
		finally
		{
			if (httpWebRequest != null)
			{
				// Abort and Close run on success and on failure, so the response body is never
				// read.
				httpWebRequest.Abort();
			}

			if (httpWebResponse != null)
			{
				httpWebResponse.Close();
			}
		}

		return result;
	}

	/// <summary>
	/// 获取当前时间戳
	/// </summary>
	/// <returns></returns>
	public static long GetTimeStamp()
	{
		// 秒
		DateTime now = DateTime.UtcNow;
		DateTime zeroTime = new DateTime(1970, 1, 1);
		// The epoch DateTime has an unspecified kind, but subtraction ignores the kind, so this
		// counts seconds since the Unix epoch in UTC; the cast truncates, so 12.9 s becomes 12.
		long result = (long) (now - zeroTime).TotalSeconds;
		return result;
	}

	public static long GetTimeStampMS()
	{
		// 毫秒
		DateTime now = DateTime.UtcNow;
		DateTime zeroTime = new DateTime(1970, 1, 1);
		// Same calculation in milliseconds, truncated the same way.
		long result = (long) (now - zeroTime).TotalMilliseconds;
		return result;
	}
}
