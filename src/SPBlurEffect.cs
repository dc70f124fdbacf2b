/*
 * Blurs a texture on a background thread with a separable Gaussian convolution and hands the
 * finished texture back to callbacks on the main thread. Blur(Texture2D, ...) copies the source
 * pixels into texColors, allocates newColors and a fresh result texture, then starts a worker that
 * runs GaussianBlurImage once per iteration, writing newColors. When the worker finishes it
 * enqueues the callback under queueLock. Update dequeues at most one callback per frame once the
 * thread has ended and passes it texture, whose getter uploads newColors into result.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Object = System.Object;

public class SPBlurEffect : MonoBehaviour
{
	private float avgR;    
	private float avgG;    
	private float avgB;    
	private float avgA;    
	private float blurPixelCount;
	
	/// <summary>
	/// Shared by the worker thread, which enqueues, and the main thread, which dequeues; every
	/// access is made while holding queueLock.
	/// </summary>
	private Queue<BlurEffectCallback> taskQueue = new Queue<BlurEffectCallback>();
	private Object queueLock = new Object();

	/// <summary>
	/// Both arrays are row-major, with pixel (i, j) at index j * width + i. The worker reads
	/// texColors and fills newColors, and the texture getter then reads newColors.
	/// </summary>
	private Color[] texColors, newColors;
	private Thread thread;
	private Texture2D result;
	public int radius = 2, iterations = 2;

	/// <summary>
	/// Each read while isDone re-uploads newColors into result with SetPixels and Apply. A read
	/// while the worker is still running returns result without that upload.
	/// </summary>
	public Texture2D texture { get { if (isDone && result != null) { result.SetPixels(newColors); result.Apply(); } return result; } }
	/// <summary>
	/// Counts as done when no worker has ever been started.
	/// </summary>
	public bool isDone { get { return thread != null ? !thread.IsAlive : true; }}

	void Update() 
	{
		lock (queueLock) 
		{
			// execute callbacks on the main thread, once the worker has ended
			if (taskQueue.Count > 0 && isDone)
			{
				// Invoking texture here keeps SetPixels and Apply on the main thread, where Unity
				// requires texture calls to be made.
				taskQueue.Dequeue()(texture);
			}
		}
	}

	private class BlurEffectData 
	{
		public BlurEffectData(int width, int height, int radius, int iterations, BlurEffectCallback callback)
		{
			this.width = width;
			this.height = height;
			this.spread = radius;
			this.iterations = iterations;
			this.callback = callback;
		}
		public int width, height, spread, iterations;
		public BlurEffectCallback callback;
	}

	public void Blur(Texture2D image, int radius, int iterations, BlurEffectCallback callback)
	{
		// A new request stops any running worker, so only one thread writes newColors at a time;
		// callbacks already queued stay queued.
		if (thread != null && thread.IsAlive) 
		{
			thread.Abort();
			thread = null;
		}
		if (image != null)
		{
			// Destroys the previous output before replacing it, so the component holds one result
			// texture at a time.
			if (result != null) Destroy(result);
			result = new Texture2D(image.width, image.height);
			// GetPixels runs here on the main thread; after this the worker touches only the
			// copied array.
			texColors = image.GetPixels();
			newColors = new Color[image.width * image.height];
			// The delegate binds to the private Blur(Object) overload, which is the worker entry
			// point.
			ParameterizedThreadStart ts = new ParameterizedThreadStart(Blur);
			thread = new Thread(ts);
			thread.Start(new BlurEffectData(image.width, image.height, radius, iterations, callback));
		}
	} 

	/// <summary>
	/// Swallows the abort from the other Blur so a cancelled worker ends quietly. The callback is
	/// enqueued only after every iteration completes, so an aborted run never queues one.
	/// </summary>
	void Blur(Object obj)
	{
		try 
		{
			BlurEffectData data = (BlurEffectData)obj;
			if (data != null)
			{
				// Each pass reads texColors and overwrites newColors.
				for (int i = 0; i < data.iterations; i++)
				{
					GaussianBlurImage(data.width, data.height, data.spread);
				}
				if (data.callback != null) 
				{
					lock (queueLock) 
					{
						// newColors readied, tell the main thread the blur is complete
						taskQueue.Enqueue(data.callback);
					}
				}
			}
		} 
		catch (ThreadAbortException) 
		{
		}
	}   

	/// <summary>
	/// d is the standard deviation, received as the spread field. Pixel (1, 2) of a 4-wide image is
	/// read from index 2 * 4 + 1 = 9.
	/// </summary>
	public void GaussianBlurImage(int width, int height, float d)
	{
		Color[,] colors2D = new Color[width, height];
		// convert the texture 1D array to a 2D array
		for (int i = 0; i < width; i++)
		{
			for (int j = 0; j < height; j++)
			{
				colors2D[i, j] = texColors[j * width + i];
			}
		}

		colors2D = Gaussian.GaussianConvolution(colors2D, d);
		        
		// convert the 2D texture back to a 1D array for Texture2D.SetPixels() instead of the expensive SetPixel()
		for (int i = 0; i < width; i++)
		{
			for (int j = 0; j < height; j++)
			{
				newColors[j * width + i] = colors2D[i, j];
			}
		}
		Debug.Log("GaussianBlurImage " + newColors.Length +  " width " + width + " height " + height + " d " + d);

	}

	class Gaussian
	{
		public Gaussian()
		{
		}

		public static float[,] Calculate1DSampleKernel(float deviation, int size)
		{
			// Kernel is a size-by-1 column. Element x is the normal density at offset x -
			// size_half, where size_half comes from integer division; size 7 gives offsets -3 to
			// 3.
			float[,] kernel = new float[size, 1];
	
			float rightSideTotal = 0;

			float size_half = size / 2;

			for (int x = 0; x < size; x++)
			{
				float exponentNumerator = -(x - size_half) * (x - size_half);
				float exponentDenomimator = 2 * deviation * deviation;

				float kernelElement = (1 / (Mathf.Sqrt(2 * Mathf.PI) * deviation)) * Mathf.Exp(exponentNumerator / exponentDenomimator);

				kernel[x, 0] = kernelElement;

				rightSideTotal += kernelElement;
			}

			return kernel;
		}

		public static float[,] Calculate1DSampleKernel(float deviation)
		{
			// The kernel spans three deviations on each side; deviation 2 gives ceil(6) * 2 + 1 =
			// 13 taps.
			int ks = (int)Mathf.Ceil(deviation * 3) * 2 + 1;
			return Calculate1DSampleKernel(deviation, ks);
		}

		public static float[,] CalculateNormalized1DSampleKernel(float deviation)
		{
			return NormalizeMatrix(Calculate1DSampleKernel(deviation));
		}
		
		/// <summary>
		/// Scales the weights to sum to 1 so overall brightness is kept. A zero sum leaves an
		/// all-zero matrix.
		/// </summary>
		public static float[,] NormalizeMatrix(float[,] matrix)
		{
			float[,] result = new float[matrix.GetLength(0), matrix.GetLength(1)];
			float sum = 0;

			// finding sum of matrix
			for (int x = 0; x < result.GetLength(0); x++)
			{
				for (int y = 0; y < result.GetLength(1); y++)
				{
					sum += matrix[x, y];
				}
			}

			if (sum != 0)
			{
				for (int x = 0; x < result.GetLength(0); x++)
				{
					for (int y = 0; y < result.GetLength(1); y++)
					{
						result[x, y] = matrix[x, y] / sum;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Direction 0 samples along x and direction 1 along y. Taps outside the matrix are
		/// skipped, so with 7 taps (middle 3) the pixel at x = 0 loses k = 0 to 2 and gets less
		/// total weight. Alpha is copied from the centre pixel.
		/// </summary>
		private static Color processPoint(Color[,] matrix, int x, int y, float[,] kernel, int direction)
		{
			float element1 = 0;
			float element2 = 0;
			float element3 = 0;
			int middle_of_kernel = kernel.GetLength(0) / 2;
			
			for (int k = 0; k < kernel.GetLength(0); k++)
			{
				int tx = (direction != 0) ? x : x + k - middle_of_kernel;
				int ty = (direction != 1) ? y : y + k - middle_of_kernel;

				if (tx >= 0 && tx < matrix.GetLength(0) &&
				    ty >= 0 && ty < matrix.GetLength(1))
				{
					element1 += matrix[tx, ty].r * kernel[k, 0];
					element2 += matrix[tx, ty].g * kernel[k, 0];
					element3 += matrix[tx, ty].b * kernel[k, 0];
				}
			}

			return new Color(Mathf.Min(255, element1), Mathf.Min(255, element2), Mathf.Min(255, element3), matrix[x, y].a);
		}
		
		/// <summary>
		/// Same sampling as the Color overload, applied to a single float channel.
		/// </summary>
		private static float processPoint(float[,] matrix, int x, int y, float[,] kernel, int direction)
		{
			float element = 0;
			int middle_of_kernel = kernel.GetLength(0)/2;
			
			for (int k = 0; k < kernel.GetLength(0); k++)
			{
				int tx = (direction != 0) ? x : x + k - middle_of_kernel;
				int ty = (direction != 1) ? y : y + k - middle_of_kernel;
				
				if (tx >= 0 && tx < matrix.GetLength(0) &&
				    ty >= 0 && ty < matrix.GetLength(1))
				{
					element += matrix[tx, ty] * kernel[k, 0];
				}
			}

			return element;
		}

		// sigma = deviation = standard deviation
		// ^ You can think of increasing this number as "making the image more blurry"
		public static Color[,] GaussianConvolution(Color[,] matrix, float deviation)
		{
			// The horizontal pass writes result, and the vertical pass reads result and writes
			// result2. This separable order costs 2n taps per pixel instead of n squared.
			float[,] sample_kernel = CalculateNormalized1DSampleKernel(deviation);
			Color[,] result = new Color[matrix.GetLength(0), matrix.GetLength(1)];
			Color[,] result2 = new Color[matrix.GetLength(0), matrix.GetLength(1)];
			
			// horizontal pass
			for (int x = 0; x < matrix.GetLength(0); x++)
			{
				for (int y = 0; y < matrix.GetLength(1); y++)
				{
					result[x, y] = processPoint(matrix, x, y, sample_kernel, 0);
				}
			}

			// vertical pass
			for (int x = 0; x < matrix.GetLength(0); x++)
			{
				for (int y = 0; y < matrix.GetLength(1); y++)
				{
					result2[x, y] = processPoint(result, x, y, sample_kernel, 1);
				}
			}
			
			return result2;
		}

		public static float[,] GaussianConvolution(float[,] matrix, float deviation)
		{
			// Same two-pass scheme as the Color overload, applied to float values.
			float[,] sample_kernel = CalculateNormalized1DSampleKernel(deviation);
			float[,] result = new float[matrix.GetLength(0), matrix.GetLength(1)];
			float[,] result2 = new float[matrix.GetLength(0), matrix.GetLength(1)];
			
			// horizontal pass
			for (int x = 0; x < matrix.GetLength(0); x++)
			{
				for (int y = 0; y < matrix.GetLength(1); y++)
				{
					result[x, y] = processPoint(matrix, x, y, sample_kernel, 0);
				}
			}
			
			// vertical pass
			for (int x = 0; x < matrix.GetLength(0); x++)
			{
				for (int y = 0; y < matrix.GetLength(1); y++)
				{
					result2[x, y] = processPoint(result, x, y, sample_kernel, 1);
				}
			}
			
			return result2;
		}
	}
}
