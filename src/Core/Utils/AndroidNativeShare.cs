/*
 * Hands a URL or a JPEG image to a Java sharing class through Unity's Android bridge. Each share
 * first rebuilds the Java class handle and gets a name from a new native delegate, passed to Java
 * as the first argument. Images are saved to a file, and Java receives its path.
 */
using UnityEngine;

using System.Collections;
using System;
using System.IO;

namespace Core.Utils
{
	public class AndroidNativeShare
	{
		private static AndroidJavaClass s_androidCls = null;
		private static Action<Hashtable> ej;
		
		private static void CreateNativeClass()
		{
            s_androidCls = new AndroidJavaClass( "com.kwaleeplugins.nativeshare.Sharing" );
		}

		public static void PostUrl(string url, string message)
		{
			string gameobjName = CommonInit();
			s_androidCls.CallStatic("PostURL", new object[] { gameobjName, url});
		}

		public static void PostImage(string url, byte[] encJpgImage)
		{
			// The name uses one-second resolution, e.g. 2024-05-01-134502.jpg, so two images saved
			// in the same second share a path and the later write replaces the earlier file.
			string savePath = Path.Combine(
				Application.persistentDataPath,
				DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".jpg");
			File.WriteAllBytes(savePath, encJpgImage);

			string gameobjName = CommonInit();
			s_androidCls.CallStatic("PostImage", new object[] { gameobjName, url ,savePath});
		}

		private static string CommonInit()
		{
			CreateNativeClass();
			// The callback ignores its arguments; only the returned object's name is used.
			string gameobjName = (NativeDelegate.CreateNativeDelegate((args)=> { return; }).name);
			return gameobjName;
		}
	}
}
