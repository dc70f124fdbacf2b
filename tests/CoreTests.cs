// Tests of the shared rules the screens rest on: the navigation stack, HTTP status handling, the LRU cache.
using System;
using System.Collections.Generic;
using BestHTTP;
using UnityEngine;
using Xunit;

public class CoreTests : JobTest
{
	public class Screen : ViewController
	{
		/// <summary>
		/// Shared across every test that uses Screen, so each test clears it before use; entries
		/// read as the GameObject name plus the event, and an instantiated prefab named First gets
		/// the name "First(Clone)".
		/// </summary>
		public static readonly List<string> Calls = new List<string>();
		public override void ViewWillAppear() { Calls.Add(name + " will appear"); }
		public override void ViewDidAppear() { Calls.Add(name + " did appear"); }
		public override void ViewWillDisappear() { Calls.Add(name + " will disappear"); }
		public override void ViewDidDisappear() { Calls.Add(name + " did disappear"); }
	}

	[Fact]
	public void NavigationStackPushesAndPopsScreensWithAndWithoutAnAnimator()
	{
		// Clearing first keeps entries from an earlier test from satisfying the waits below.
		Screen.Calls.Clear();
		var navigation = new GameObject("Navigation").AddComponent<NavigationController>();
		navigation.canvas = new GameObject("Canvas").AddComponent<Canvas>();
		Host.Prefab("Prefabs/First", root => root.AddComponent<Screen>());
		// Only Second has an Animator, so the test covers the push and pop of a screen with one as
		// well as the plain one.
		Host.Prefab("Prefabs/Second", root => { root.AddComponent<Screen>(); root.AddComponent<Animator>(); });

		navigation.SetRootGameObject("Prefabs/First");
		Until(() => Screen.Calls.Contains("First(Clone) did appear"));
		navigation.PushGameObject("Prefabs/Second");
		Until(() => Screen.Calls.Contains("Second(Clone) did appear"));
		GameObject second = navigation.topGameObject;
		Assert.Equal("Second(Clone)", second.name);
		// The screen under the pushed one, at index 0, is expected to stop taking input while
		// covered.
		Assert.False(navigation.GameObjectAtIndex(0).GetComponent<CanvasGroup>().interactable);

		navigation.PopGameObject();
		// Unity's overloaded == makes the reference compare equal to null once the popped object
		// is destroyed, which is what this wait relies on.
		Until(() => second == null);
		Assert.Equal("First(Clone)", navigation.topGameObject.name);
		Assert.True(navigation.topGameObject.GetComponent<CanvasGroup>().interactable);
		Assert.Contains("Second(Clone) did disappear", Screen.Calls);

		// Popping when only the root is left is expected to do nothing; the 30 frames give any
		// transition time to run before the check.
		navigation.PopGameObject();
		Host.Frames(30);
		Assert.Equal("First(Clone)", navigation.topGameObject.name);
	}

	[Fact]
	public void RequestErrorsAreToldApartAndDescribed()
	{
		HTTPRequest request = null;
		HTTPResponse response = null;
		RestStore.Instance.SendJSONRequest("https://api.popservice.example/platform/peeppop/1.0/pops/missing", HTTPMethods.Get, null, null, (req, resp) => { request = req; response = resp; });
		Until(() => request != null);
		Assert.True(HTTPStatus.IsClientError(request, response));
		Assert.False(HTTPStatus.IsSuccess(request, response));
		Assert.NotEqual(string.Empty, HTTPStatus.GetErrorDescription(request, response));

		Server.Dispose();
		request = null;
		new HTTPRequest(new Uri("https://api.popservice.example/platform/ping"), (req, resp) => { request = req; response = resp; }).Send();
		Until(() => request != null);
		Assert.Null(response);
		Assert.True(HTTPStatus.IsError(request, response));
		Assert.Equal(request.Exception.Message, HTTPStatus.GetErrorDescription(request, response));
	}

	[Fact]
	public void CacheKeepsTheMostRecentlyUsedWithinItsCapacity()
	{
		// Capacity 2: after a, b and a read of a, adding c evicts b, the least recently used, and
		// get returns 0, the int default, for the missing key.
		var cache = new LRUCache.LRUCache<string, int>(2);
		cache.add("a", 1);
		cache.add("b", 2);
		Assert.Equal(1, cache.get("a"));
		cache.add("c", 3);
		Assert.Equal(0, cache.get("b"));
		Assert.Equal(1, cache.get("a"));
		Assert.Equal(3, cache.get("c"));
	}
}
