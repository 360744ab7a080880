/*
 * Immutable value type holding a rectangle's X and Y position, width and height.
 */
namespace TradeMetricsApp.Services;

public readonly record struct CropPixels(int X, int Y, int Width, int Height);
